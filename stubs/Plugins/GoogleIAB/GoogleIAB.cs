// Stand-in for Prime31's Google Play billing plug-in: a store that answers unpaid. Billing is supported,
// the inventory holds only what was bought here and not yet consumed, and every purchase fails as
// cancelled by the user, unless a test itself sets GoogleIAB.SimulatePurchaseSucceeds. Events are raised
// at once.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GooglePurchase
{
	public string productId;
	public string orderId;
	public string purchaseToken;
	/// <summary>0: not yet consumed.</summary>
	public int consumptionState;
}

public class GoogleSkuInfo
{
	public string productId;
	public string title;
	public string price;
}

public static class GoogleIABManager
{
	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<string> queryInventoryFailedEvent;
	public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent;
	public static event Action<string, int> purchaseFailedEvent;
	public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
	public static event Action<string> consumePurchaseFailedEvent;

	internal static void BillingSupported()
	{
		if (billingSupportedEvent != null) billingSupportedEvent();
	}

	internal static void QueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
	{
		if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(purchases, skus);
	}

	internal static void PurchaseSucceeded(GooglePurchase purchase)
	{
		if (purchaseCompleteAwaitingVerificationEvent != null) purchaseCompleteAwaitingVerificationEvent("{\"productId\":\"" + purchase.productId + "\",\"orderId\":\"" + purchase.orderId + "\",\"purchaseToken\":\"" + purchase.purchaseToken + "\"}", string.Empty);
		if (purchaseSucceededEvent != null) purchaseSucceededEvent(purchase);
	}

	internal static void PurchaseFailed(string error, int response)
	{
		if (purchaseFailedEvent != null) purchaseFailedEvent(error, response);
	}

	internal static void ConsumePurchaseSucceeded(GooglePurchase purchase)
	{
		if (consumePurchaseSucceededEvent != null) consumePurchaseSucceededEvent(purchase);
	}

	internal static void ConsumePurchaseFailed(string error)
	{
		if (consumePurchaseFailedEvent != null) consumePurchaseFailedEvent(error);
	}
}

public static class GoogleIAB
{
	/// <summary>Test-only: set by a test's own call to make purchases succeed. Nothing else may set it.</summary>
	public static bool SimulatePurchaseSucceeds;

	static readonly List<GooglePurchase> owned = new List<GooglePurchase>();

	public static void init(string publicKey)
	{
		GoogleIABManager.BillingSupported();
	}

	public static void enableLogging(bool shouldEnable)
	{
	}

	/// <summary>Owned purchases, and a sku entry (title = id, no price) for each id asked.</summary>
	public static void queryInventory(string[] skus)
	{
		var infos = skus.Select(id => new GoogleSkuInfo { productId = id, title = id, price = string.Empty }).ToList();
		GoogleIABManager.QueryInventorySucceeded(owned.ToList(), infos);
	}

	public static void purchaseProduct(string sku)
	{
		if (!SimulatePurchaseSucceeds)
		{
			Debug.Log("GoogleIAB: purchase of " + sku + " cancelled by the user");
			GoogleIABManager.PurchaseFailed("User canceled", 1);
			return;
		}
		if (owned.Any(p => p.productId == sku))
		{
			GoogleIABManager.PurchaseFailed("Item already owned", 7);
			return;
		}
		var purchase = new GooglePurchase { productId = sku, orderId = "GPA." + Guid.NewGuid().ToString("N"), purchaseToken = Guid.NewGuid().ToString("N") };
		owned.Add(purchase);
		GoogleIABManager.PurchaseSucceeded(purchase);
	}

	public static void consumeProduct(string sku)
	{
		var purchase = owned.FirstOrDefault(p => p.productId == sku);
		if (purchase == null)
		{
			GoogleIABManager.ConsumePurchaseFailed("Item not owned: " + sku);
			return;
		}
		owned.Remove(purchase);
		purchase.consumptionState = 1;
		GoogleIABManager.ConsumePurchaseSucceeded(purchase);
	}
}
