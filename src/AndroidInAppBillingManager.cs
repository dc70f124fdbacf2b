/*
 * Connects the GoogleIAB billing plugin to the game. Start initialises the plugin, and OnEnable
 * attaches every handler to GoogleIABManager's static events. Once billing is reported as
 * supported, the handler queries inventory for the four product SKUs. A successful purchase is
 * passed to the Main component on the main camera, and the other events only log. Buy and Consume
 * both act on the same reserved SKU.
 */
using UnityEngine;
using System.Collections.Generic;

public class AndroidInAppBillingManager : MonoBehaviour
{
	private const string SKU_BUSINESS_CARD_12_MONTHS = "com.cynero.peeppop.business_card_pop_12_months_a";
	private const string SKU_POSTER_1_MONTH = "com.cynero.peeppop.poster_pop_1_month_a";
	private const string SKU_BUSINESS_CARD_1_MONTH= "com.cynero.peeppop.business_card_pop_1_month_a";
	private const string SKU_POSTER_3_MONTHS = "com.cynero.peeppop.poster_pop_3_months_a";
	private const string SKU_RESERVED_PURCHASED = "android.test.purchased";
	private const string SKU_RESERVED_CANCELED = "android.test.canceled";
	private const string SKU_RESERVED_REFUNDED = "android.test.refunded";
	private const string SKU_RESERVED_ITEM_UNAVAILABLE = "android.test.item_unavailable";

	Main main;
	/// <summary>
	/// Cached by the Instance getter and null until the getter is first read.
	/// </summary>
	static AndroidInAppBillingManager mInstance;
	public static AndroidInAppBillingManager Instance
	{
		get
		{
			// On first access it looks up the scene object named IAP and caches its component.
			// That object must exist and carry this component, or GetComponent is called on null.
			if (mInstance == null)
			{
				mInstance = GameObject.Find("IAP").GetComponent<AndroidInAppBillingManager>();
			}
			return mInstance;
		}
	}

	void Start()
	{
		var key="YOUR_GOOGLE_PLAY_PUBLIC_KEY";
		GoogleIAB.init( key );
		
		// Runtime, we enable or disable the native activity log by calling
		GoogleIAB.enableLogging( true );
	}
	
	void OnEnable()
	{
		// These are static events, so OnDisable must remove the same handlers. Otherwise a
		// disabled or destroyed component keeps receiving callbacks, and re-enabling it would
		// attach each handler twice.
		GoogleIABManager.billingSupportedEvent += billingSupportedEvent;
		GoogleIABManager.billingNotSupportedEvent += billingNotSupportedEvent;
		GoogleIABManager.queryInventorySucceededEvent += queryInventorySucceededEvent;
		GoogleIABManager.queryInventoryFailedEvent += queryInventoryFailedEvent;
		GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += purchaseCompleteAwaitingVerificationEvent;
		GoogleIABManager.purchaseSucceededEvent += purchaseSucceededEvent;
		GoogleIABManager.purchaseFailedEvent += purchaseFailedEvent;
		GoogleIABManager.consumePurchaseSucceededEvent += consumePurchaseSucceededEvent;
		GoogleIABManager.consumePurchaseFailedEvent += consumePurchaseFailedEvent;
	}
	
	void OnDisable()
	{
		GoogleIABManager.billingSupportedEvent -= billingSupportedEvent;
		GoogleIABManager.billingNotSupportedEvent -= billingNotSupportedEvent;
		GoogleIABManager.queryInventorySucceededEvent -= queryInventorySucceededEvent;
		GoogleIABManager.queryInventoryFailedEvent -= queryInventoryFailedEvent;
		GoogleIABManager.purchaseCompleteAwaitingVerificationEvent -= purchaseCompleteAwaitingVerificationEvent;
		GoogleIABManager.purchaseSucceededEvent -= purchaseSucceededEvent;
		GoogleIABManager.purchaseFailedEvent -= purchaseFailedEvent;
		GoogleIABManager.consumePurchaseSucceededEvent -= consumePurchaseSucceededEvent;
		GoogleIABManager.consumePurchaseFailedEvent -= consumePurchaseFailedEvent;
	}

	public void Buy()
	{
		// The outcome comes back later through purchaseSucceededEvent or purchaseFailedEvent, not
		// as a return value.
		GoogleIAB.purchaseProduct( SKU_RESERVED_PURCHASED );
	}
	
	public void Consume()
	{
		// The result comes back through the consume events, which only log.
		GoogleIAB.consumeProduct( SKU_RESERVED_PURCHASED );
	}

	public void billingSupportedEvent()
	{
		Debug.Log("Billing supported");
		// Only the four product SKUs are queried; the reserved SKU used by Buy and Consume is not
		// in this list.
		GoogleIAB.queryInventory( new string[] {SKU_BUSINESS_CARD_1_MONTH, SKU_BUSINESS_CARD_12_MONTHS, SKU_POSTER_1_MONTH, SKU_POSTER_3_MONTHS} );
	}

	public void billingNotSupportedEvent( string error )
	{
		Debug.Log("Billing not supported");

	}

	public void queryInventorySucceededEvent( List<GooglePurchase> theGooglePurchaseList, List<GoogleSkuInfo> theGoogleSkuInfoList )
	{
		Debug.Log("Query inventory succeeded");
		// A null or empty list is skipped. Only the first owned purchase is logged and any others
		// are ignored.
		if (theGooglePurchaseList != null && theGooglePurchaseList.Count > 0) 
		{
			var purchase=theGooglePurchaseList[0];
			Debug.Log("Purchased product id "+purchase.productId);
		}
	}

	public void queryInventoryFailedEvent( string error )
	{
		Debug.Log("Query inventory failed");

	}

	public void purchaseCompleteAwaitingVerificationEvent( string purchaseData, string signature )
	{
		Debug.Log("purchase complete awaiting verification event purchase data "+purchaseData+" signature "+signature);
	}

	public void purchaseSucceededEvent( GooglePurchase purchase )
	{
		Debug.Log("purchase succeeded event");
		// Main is looked up on the first successful purchase and then cached. The main camera must
		// carry a Main component by the time a purchase completes.
		if (main == null)
		{
			main = Camera.main.GetComponent<Main>();
		}
		main.OnPurchaseSucceeded(purchase);

	}

	public void purchaseFailedEvent( string result, int response )
	{
		Debug.Log("Purchase failed event result"+result+" response "+response);
	}

	public void consumePurchaseSucceededEvent( GooglePurchase purchase )
	{
		Debug.Log("consume purchase succeeded event");
	}

	public void consumePurchaseFailedEvent( string error )
	{
		Debug.Log("consume purchase failed event "+error);
	}
}
