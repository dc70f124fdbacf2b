/*
 * Sells "pop" products through the GoogleIAB billing plugin and a REST backend, and reports every
 * result through the public events. A product request first gets the product list for a pop type
 * from the backend and caches it under a pop-type/payment-method key, then asks Google Play for
 * prices, which arrive in OnQueryInventorySucceeded. A successful Google purchase is kept in the
 * unconsumed list until the caller passes it to ConsumePurchase; once the backend extend call
 * succeeds, the purchase is consumed at Google and removed from that list. Only one backend
 * consumption call runs at a time, and later calls wait in a queue. Start must subscribe to the
 * GoogleIABManager events and initialise billing, because purchases and price queries need
 * canMakeGooglePayment, which only the billing-supported event sets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using UnityEngine;
using BestHTTP;
using SimpleJSON;

/// <summary>
/// Instance finds this component on the same GameObject as a MyPopsTableViewController in the
/// scene.
/// </summary>
public class PopIAPManager : MonoBehaviour {

    private const string kMethodApple = "apple";
    private const string kMethodGogolePlay = "google-play";

    /// <summary>
    /// Compared with GooglePurchase.consumptionState; only the not-yet-consumed value is used, to
    /// collect pending purchases from inventory.
    /// </summary>
    private const int kGoogleStateNotYetConsumed = 0;
    private const int kGoogleStateConsumed = 1;

    public delegate void OnProductRequestFinished(List<PopProduct> products);
    public delegate void OnProductRequestFailed(string error);
    public delegate void OnPurchaseSucceeded(PopTransaction transaction);
    public delegate void OnPurchaseFailed(string error);
    public delegate void OnPurchaseCancelled(string error);
    /// <summary>
    /// The handler's return value decides whether an already bought, unconsumed product is
    /// delivered again instead of being bought again; with no handler, restoring is allowed.
    /// </summary>
    public delegate bool OnPurchaseRestored(PopProduct product);
    public delegate void OnPurchaseConsumptionSucceeded(JSONNode pop);
    public delegate void OnPurchaseConsumptionFailed(string error);

    public event OnProductRequestFinished ProductRequestFinished;
    public event OnProductRequestFailed ProductRequestFailed;
    public event OnPurchaseSucceeded PurchaseSucceeded;
    public event OnPurchaseFailed PurchaseFailed;
    public event OnPurchaseCancelled PurchaseCancelled;
    public event OnPurchaseRestored PurchaseRestored;
    public event OnPurchaseConsumptionSucceeded PurchaseConsumptionSucceed;
    public event OnPurchaseConsumptionFailed PurchaseConsumptionFailed;

    private static PopIAPManager mInstance;
    private static bool isQuitting = false;

    /// <summary>
    /// Holds the in-flight product fetch so a newer fetch can abort it.
    /// </summary>
    private HTTPRequest mPopProductRequest = null;
    /// <summary>
    /// Non-null while a backend extend call is in flight; ConsumePurchase checks it to decide
    /// whether to queue.
    /// </summary>
    private HTTPRequest mConsumeProductRequest = null;

    private Queue<Consumption> mConsumptionQueue = null;
    /// <summary>
    /// Keyed as popType + "-" + paymentMethod, e.g. pop type "basic" gives "basic-google-play";
    /// only non-empty lists are stored.
    /// </summary>
    private Dictionary<string, List<PopProduct>> mPopTypeProducts = null;


    /// <summary>
    /// Set only by OnBillingSupported; gates every GoogleIAB purchase and inventory query here.
    /// </summary>
    private bool canMakeGooglePayment = false;
    /// <summary>
    /// Lookups here use Contains, Find and Remove, so matching depends on PopTransaction equality.
    /// </summary>
    private List<PopTransaction> mUnconsumedPurchases = null;

    public static PopIAPManager Instance {
        get 
        {

            // Returns null when no MyPopsTableViewController exists; once found, the component is
            // cached and enabled.
            if (mInstance == null) {
                MyPopsTableViewController pops = MyPopsTableViewController.FindObjectOfType<MyPopsTableViewController>();
                if (pops != null) {
                    mInstance = pops.GetComponent<PopIAPManager>();
                    mInstance.enabled = true;
                }
            }
            return mInstance;
        }
    }

    public void DoSomething() {

    }

#region Properties
    protected HTTPRequest ProductRequest {
        set { 
            mPopProductRequest = value;
        }
        get {
            return mPopProductRequest;
        }
    }

    protected HTTPRequest ConsumeProductRequest {
        [MethodImpl(MethodImplOptions.Synchronized)]
        set {
            mConsumeProductRequest = value;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        get {
            return mConsumeProductRequest;
        }
    }

    protected Queue<Consumption> ConsumptionQueue {
        get {
            if (mConsumptionQueue == null) {
                mConsumptionQueue = new Queue<Consumption>();
            }
            return mConsumptionQueue;
        }
    }

    protected List<PopTransaction> UnconsumedPurchases {
        get {
            if (mUnconsumedPurchases == null) {
                mUnconsumedPurchases = new List<PopTransaction>();
            }
            return mUnconsumedPurchases;
        }
    }

    protected Dictionary<string, List<PopProduct>> PopTypeProducts {
        get {
            if (mPopTypeProducts == null) {
                mPopTypeProducts = new Dictionary<string, List<PopProduct>>();
            }
            return mPopTypeProducts;
        }
    }

    /// <summary>
    /// Rebuilt on each access by flattening all cached lists; List.Contains skips a product that is
    /// already listed, so a product cached under two pop types appears once.
    /// </summary>
    protected List<PopProduct> AvailableProducts {
        get {
            List<PopProduct> availableProducts = new List<PopProduct>();
            var productLists = PopTypeProducts.Values;
            foreach(var products in productLists) {
                foreach(var product in products) {
                    if (!availableProducts.Contains(product)) {
                        availableProducts.Add(product);
                    }
                }
            }
            return availableProducts;
        }
    }

#endregion

    /// <summary>
    /// The payment method is fixed to Google Play. An empty popType raises ProductRequestFailed and
    /// returns null without sending a request.
    /// </summary>
    public HTTPRequest RequestProducts(string popType) {
        if (String.IsNullOrEmpty(popType)) {
            OnProductRequestError(LanguageManager.Instance.Get("NoProduct"));
            return null;
        }

        var paymentMethod = string.Empty;
        paymentMethod = kMethodGogolePlay;

        return RequestProducts(popType, paymentMethod);
    }

	public void PurchaseProduct(PopProduct product)
	{		
		if (product != null) {
			// Restore path: if the product is already in the unconsumed list and the handler
			// allows it, consumable and non-renewing products deliver the stored transaction again
			// instead of charging a second time.
			if (IsPurchased (product) && OnRestoredPurchase(product)) {

				switch(product.Type) {
				case ProductType.Consumable:
				case ProductType.NonRenewingSubscription:
                {
					var temp = product;
                    // Matches on Method and ProductIdentifier; temp is the variable the lambda
                    // captures.
                    PopTransaction transaction = UnconsumedPurchases.Find(t =>
                        t.Method == temp.Method && t.ProductIdentifier == temp.ProductIdentifier);

					if (transaction != null) {
						Debug.Log ("Restoring");
						OnPurchaseCompleted(transaction);
						return;
					}
					break;
                }
				default:
					break;
				}
			}
			
            if (kMethodApple.Equals(product.Method, StringComparison.CurrentCultureIgnoreCase)) {
            }
			else if (kMethodGogolePlay.Equals(product.Method, StringComparison.CurrentCultureIgnoreCase) && canMakeGooglePayment) {
				// The spinner shown here is hidden by OnPurchaseCompleted or OnPurchaseDeclined
				// when the plugin reports the result.
				Spinner.Instance.Show();
				GoogleIAB.purchaseProduct(product.ProductIdentifier);
				return;
			}
		}

		// Reached by a null product, a method other than Google Play, or billing not yet
		// supported; each raises PurchaseFailed with the title, or an empty string for a null
		// product.
		var title = (product != null ? product.Title : string.Empty);
		OnPurchaseDeclined (string.Format(LanguageManager.Instance.Get("PurchaseFailed"), title));
	}

	/// <summary>
	/// Three outcomes. A cached list with prices raises ProductRequestFinished at once. A cached
	/// list without prices re-queries Google. Both return null. A missing list aborts the previous
	/// fetch, sends a GET and returns the new request.
	/// </summary>
	private HTTPRequest RequestProducts(string popType, string paymentMethod)
	{
		var key = popType + "-" + paymentMethod;
		List<PopProduct> products = null;
		PopTypeProducts.TryGetValue (key, out products);
		if (products != null) {
			if (!ArePricesAvailable (products)) {
				RequestProducts (products);
			} else {
				OnProductRequestCompleted (products);
			}
		} else {
			CancelProductRequest ();
            var url = "https://api.popservice.example/v1/pops/products?pop_type=" + popType + "&product_variant/payment_method/text_value=" + paymentMethod + "&$expand=product_variant";
            HTTPRequest request = RestStore.Instance.SendJSONRequest (url, HTTPMethods.Get, null, null, delegate(HTTPRequest req, HTTPResponse response) {
				// Cleared first so a later CancelProductRequest does not abort a request that has
				// already finished.
				ProductRequest = null;

				if (HTTPStatus.IsSuccess(req,response)) {
					var mutableProducts = new List<PopProduct>();
					JSONNode node = null;
					try {
						node = JSONNode.Parse(response.DataAsText);
                        var currentProducts = AvailableProducts;

                        // Each array element's product_variant becomes a product. An equal product
                        // that is already cached is reused, so its Google title and price are kept
                        // and one instance is shared across pop types.
                        for (int i=0; i<node.Count; ++i) {
                            JSONNode productNode = node[i]["product_variant"];
                            if (productNode != null) {
                                PopProduct product = PopProduct.FromJSONNode(productNode);
                                Debug.Log("ProductType: " + product.Type);
                                var aProduct = currentProducts.Find(item=>item.Equals(product));
                                if (aProduct == null) {
                                    mutableProducts.Add(product);
                                } else {
                                    mutableProducts.Add(aProduct);
                                }
                            }
						}

					} catch {
						// Any exception while parsing reports InvalidResponse, and nothing is
						// cached for the key.
						OnProductRequestError(LanguageManager.Instance.Get("InvalidResponse"));
						return;
					}
						
					if (mutableProducts.Count > 0) {
						Debug.Log("products count > 0");
						// Caches under the key and queries Google for prices;
						// ProductRequestFinished then comes from OnQueryInventorySucceeded, not
						// from here.
						PopTypeProducts.Add(key, mutableProducts);
						RequestProducts(mutableProducts);
					} else {
                        Debug.Log("product count is 0");
						OnProductRequestError(LanguageManager.Instance.Get("NoProduct"));
					}

				} else {
					var error = HTTPStatus.GetErrorDescription(req,response);
					if (error == null) {
						error = LanguageManager.Instance.Get("ProductRequestFailed");
					}
					OnProductRequestError (error);
				}
			});

			ProductRequest = request;
			return request;
		}

		return null;
	}
		
	/// <summary>
	/// Sends every identifier to Google inventory; the answer arrives through the query-inventory
	/// events. A null list or unsupported billing reports CannotPurchase instead.
	/// </summary>
	private void RequestProducts(List<PopProduct> products) 
	{
        Debug.Log("Request products");
		if (products != null) {
            Debug.Log("Products is not null");

			List<string> productIdentifiers = new List<string>();
			foreach(var product in products) {
				productIdentifiers.Add(product.ProductIdentifier);
			}

			string[] productIds = productIdentifiers.ToArray();

			if (canMakeGooglePayment) {
				GoogleIAB.queryInventory(productIds);
                return;
			}
		} 

		OnProductRequestError(LanguageManager.Instance.Get("CannotPurchase"));
	}

	/// <summary>
	/// Prices count as loaded only if every product has a FormattedPrice. A null list gives false;
	/// an empty list gives true because the loop never runs.
	/// </summary>
	private bool ArePricesAvailable(List<PopProduct> products) {
		if (products != null) {
			foreach(var product in products) {
				if (product.FormattedPrice == null) {
					return false;
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Asks the backend to extend the pop named in popOverview, using the transaction's receipt. If
	/// a call is already in flight, the work is queued and sent later from the success callback. A
	/// null argument raises PurchaseConsumptionFailed with the product identifier, or an empty
	/// string.
	/// </summary>
	public void ConsumePurchase(JSONNode popOverview, PopTransaction transaction) {
		if (transaction != null && popOverview != null) {
			if (ConsumeProductRequest != null) {
				Debug.Log("Adding Transaction to Queue: " + transaction);
				Consumption consumption = new Consumption();
				consumption.Transaction = transaction;
				consumption.PopOverview = popOverview;
				ConsumptionQueue.Enqueue(consumption);
				return;

			} else {
				Spinner.Instance.Show();
				// Request body: payment processor, product id, receipt and a fixed package id.
				JSONClass body = new JSONClass();
				body.Add("payment_processor", new JSONData(transaction.Method));
				body.Add("payment_processor_item_id", new JSONData(transaction.ProductIdentifier));
				body.Add("receipt_data", new JSONData(transaction.Receipt));
				body.Add("package_id", new JSONData("com.cynero.talmeren"));

				// If popOverview has no pop id, popID stays empty and the path becomes
				// "pops//extend".
				string popID = string.Empty;
				JSONNode popIDNode = popOverview[Global.POP_OVERVIEW_POP_ID_KEY];
				if (popIDNode != null) {
					popID = popIDNode.Value;
				}

                var extendPopPath = string.Format("pops/{0}/extend", popID);

                var url = "https://api.popservice.example/v1/" + extendPopPath;
                ConsumeProductRequest = RestStore.Instance.SendJSONRequest(url, HTTPMethods.Post, null, Encoding.UTF8.GetBytes(body.AsObject.ToString()),
                    delegate (HTTPRequest request, HTTPResponse response) {

                    // Cleared before the queue is drained so the dequeued consumption is sent
                    // rather than queued again.
                    ConsumeProductRequest = null;
                    if (HTTPStatus.IsSuccess(request, response))
                    {
                        try
                        {
                            // If parsing throws, OnConsumeProductSucceeded does not run, so the
                            // Google purchase is not consumed, but the queue still advances.
                            var responseData = JSONNode.Parse(response.DataAsText);
                            OnConsumeProductSucceeded(responseData, transaction);
                        }
                        catch
                        {

                        }

                        // Each success dequeues one item, so queued consumptions go out one by one
                        // through successive callbacks.
                        if (ConsumptionQueue.Count > 0)
                        {
                            Consumption consumption = ConsumptionQueue.Dequeue();
                            Debug.Log("Dequeue Consumption: " + consumption.Transaction);
                            ConsumePurchase(consumption.PopOverview, consumption.Transaction);
                        }

                    }
                    else
                    {
                        // On failure the queue is left as it is; waiting items are sent only after
                        // a later consumption succeeds.
                        string error = HTTPStatus.GetErrorDescription(request, response);
                        if (error == null)
                        {
                            error = string.Format(LanguageManager.Instance.Get("PurchaseConsumeFailed"), transaction.ProductIdentifier);
                        }
                        OnConsumeProductFailed(error);
                    }
                });
				return;
			}
		}
		var productIdentifier = transaction != null ? transaction.ProductIdentifier : string.Empty;
		OnConsumeProductFailed (string.Format (LanguageManager.Instance.Get ("PurchaseFailed"), productIdentifier));
	}

#region Mono

    // Use this for initialization
    void Start () {
		// OnDestroy removes each handler subscribed here.
		GoogleIABManager.billingSupportedEvent += OnBillingSupported;
		GoogleIABManager.billingNotSupportedEvent += OnBillingNotSupported;
		GoogleIABManager.queryInventorySucceededEvent += OnQueryInventorySucceeded;
		GoogleIABManager.queryInventoryFailedEvent += OnQueryInventoryFailed;
		GoogleIABManager.purchaseSucceededEvent += OnGooglePurchaseSucceeded;
		GoogleIABManager.purchaseFailedEvent += OnGooglePurchaseFailed;
		GoogleIABManager.consumePurchaseSucceededEvent += OnConsumePurchaseSucceeded;
		GoogleIABManager.consumePurchaseFailedEvent += OnConsumePurchaseFailed;
        
        const string androidAppPublicKey = @"YOUR_GOOGLE_PLAY_PUBLIC_KEY";
        // canMakeGooglePayment stays false until the plugin raises billingSupportedEvent after
        // this init.
        GoogleIAB.init(androidAppPublicKey);
    }
	
    // Update is called once per frame
	void Update () {

	}

    void OnEnable() {
    }

    void OnDisable() {
    }

    void OnDestroy()
    {
        GoogleIABManager.billingSupportedEvent -= OnBillingSupported;
        GoogleIABManager.billingNotSupportedEvent -= OnBillingNotSupported;
        GoogleIABManager.queryInventorySucceededEvent -= OnQueryInventorySucceeded;
        GoogleIABManager.queryInventoryFailedEvent -= OnQueryInventoryFailed;
        GoogleIABManager.purchaseSucceededEvent -= OnGooglePurchaseSucceeded;
        GoogleIABManager.purchaseFailedEvent -= OnGooglePurchaseFailed;
        GoogleIABManager.consumePurchaseSucceededEvent -= OnConsumePurchaseSucceeded;
        GoogleIABManager.consumePurchaseFailedEvent -= OnConsumePurchaseFailed;
    }
#endregion

    /// <summary>
    /// Builds a probe transaction carrying only identifier and method, so the result depends on how
    /// PopTransaction equality treats this partial object.
    /// </summary>
    private bool IsPurchased(PopProduct product) {
		if (product != null) {

            PopTransaction transaction = new PopTransaction();
            transaction.ProductIdentifier = product.ProductIdentifier;
            transaction.Method = product.Method;

            Debug.Log("IsPurchased: " + UnconsumedPurchases.Contains(transaction));
            return UnconsumedPurchases.Contains(transaction);
        }
		return false;
	}

	/// <summary>
	/// Aborts and forgets any in-flight product fetch before a new one starts.
	/// </summary>
	private void CancelProductRequest() {
		if (ProductRequest != null) {
			ProductRequest.Abort();
			ProductRequest = null;
		}
	}
		
	private bool OnRestoredPurchase(PopProduct product) {

		bool canRestore = true;
		
		if (PurchaseRestored != null) {
			canRestore = PurchaseRestored(product);
		}
		
		return canRestore;
	}

	/// <summary>
	/// Runs after the backend accepted the receipt. It consumes the purchase at Google, and
	/// OnConsumePurchaseSucceeded later removes it from the unconsumed list.
	/// </summary>
	private void OnConsumeProductSucceeded(JSONNode pop, PopTransaction transaction) {

		Spinner.Instance.Hide ();
        if (transaction != null) {
			GoogleIAB.consumeProduct(transaction.ProductIdentifier);
		}

		if (PurchaseConsumptionSucceed != null) {
			PurchaseConsumptionSucceed(pop);
		}
	}

	private void OnConsumeProductFailed(string error) {
		Spinner.Instance.Hide ();
		if (PurchaseConsumptionFailed != null) {
			PurchaseConsumptionFailed(error);
		}
	}
		
	private void OnProductRequestError(string error)
	{
		if (ProductRequestFailed != null) {
			ProductRequestFailed(error);
		}
	}

	private void OnProductRequestCompleted(List<PopProduct> products) 
	{

		if (ProductRequestFinished != null) {
			ProductRequestFinished(products);
		}
	}

	/// <summary>
	/// Stores the transaction without duplicates before raising PurchaseSucceeded, so the purchase
	/// can be restored until it is consumed; a restored transaction is already present and is not
	/// added twice.
	/// </summary>
	private void OnPurchaseCompleted(PopTransaction transaction) 
    {
		Spinner.Instance.Hide();

		if (transaction != null) {
            if (!UnconsumedPurchases.Contains(transaction)) {
                UnconsumedPurchases.Add(transaction);
            }
		}
		
        Debug.Log("Handle OnPurchaseCompleted: " + PurchaseSucceeded);
		if (PurchaseSucceeded != null) {
			PurchaseSucceeded(transaction);
		}
	}
	
	private void OnPurchaseDeclined(string error) {
		Spinner.Instance.Hide();
		if (PurchaseFailed != null) {
			PurchaseFailed(error);
		}
	}

	private void OnPurchaseAborted(string error) {
		Spinner.Instance.Hide();
		if (PurchaseCancelled != null) {
			PurchaseCancelled(error);
		}
	}
		
	void OnConsumePurchaseSucceeded(GooglePurchase purchase) {

		Debug.Log("OnConsumePurchaseSucceeded: " + purchase.purchaseToken);

        // Removes by equality with a transaction rebuilt from the consumed Google purchase.
        UnconsumedPurchases.Remove(PopTransaction.FromGooglePurchase(purchase));
	}
		
	void OnConsumePurchaseFailed(string error) {
		Debug.Log("OnConsumePurchaseFailed: " + error);
	}
		
	void OnBillingSupported() 
	{
		Debug.Log("OnBillingSupported");

		canMakeGooglePayment = true;
	}

	/// <summary>
	/// Only logged; canMakeGooglePayment keeps its value.
	/// </summary>
	void OnBillingNotSupported(string error) 
	{
		Debug.Log("OnBillingNotSupported: " + error);
	}

	/// <summary>
	/// Adds not-yet-consumed Google purchases to the unconsumed list, then copies each sku's title
	/// and price into the cached Google Play product with the same id, compared case-insensitively.
	/// The finished event gets the matched products in sku order, from any pop type they were
	/// cached under.
	/// </summary>
	void OnQueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus) 
	{
		// Collect pending purchases
		if (purchases != null && purchases.Count > 0) {
			foreach(var purchase in purchases) {
				if (purchase.consumptionState == kGoogleStateNotYetConsumed) {
					var transaction = PopTransaction.FromGooglePurchase(purchase);
					if (!UnconsumedPurchases.Contains(transaction)) {
						UnconsumedPurchases.Add(transaction);
					}
				}
			}
		}

		// Retrieving the prices from google play
		var products = AvailableProducts;
		var newProducts = new List<PopProduct>();
		if (skus != null) {
			foreach(var sku in skus) {
				var product = products.Find(item=>item.ProductIdentifier != null && item.ProductIdentifier.Equals(sku.productId, StringComparison.CurrentCultureIgnoreCase) && kMethodGogolePlay.Equals(item.Method, StringComparison.CurrentCultureIgnoreCase));
				if (product != null) {
					product.Title = sku.title;
					product.FormattedPrice = sku.price;
					newProducts.Add(product);
				}
			}
		}
		OnProductRequestCompleted(newProducts);
	}
		
	void OnQueryInventoryFailed(string error) 
	{
		// An inventory failure is reported as a product request error.
		OnProductRequestError (error);
	}

	void OnGooglePurchaseSucceeded (GooglePurchase purchase) 
	{
		Debug.Log("OnGooglePurchaseSucceeded: " + purchase.purchaseToken);

		OnPurchaseCompleted (PopTransaction.FromGooglePurchase (purchase));
	}

	/// <summary>
	/// The numeric response code is ignored; only the error text is passed to PurchaseFailed.
	/// </summary>
	void OnGooglePurchaseFailed(string error, int response) 
	{
		OnPurchaseDeclined (error);
	}
}
