/*
 * Shows the detail screen for one pop held as a JSON node and lets the user buy the product
 * attached to it. Assigning the pop property fills the UI: the author avatar and a preview
 * thumbnail load asynchronously over HTTP, and the type icon comes from Resources. The text, file
 * and buy actions are found by scanning the pop's action list for fixed type ids. The buy action's
 * id is stored for BuyButtonTapped, which posts a purchase request and opens the first returned
 * link in an in-app web view. Completion is recognised from the page the web view ends on.
 */
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using BestHTTP;
using System.IO;
using System;
using System.Text;

public class ConsumeRichImageViewController : PopDetailViewController
{
	public GameObject productDescriptionGameObject;
	public GameObject buyGameObject;
	public Image authorImage;
	public Image popTypeImage;
	public Text authorText;
	public Text fileSizeText;
	public Button playButton;
	public RawImage videoThumbnailImage;
	public InputField textInputField;
	public InputField productDescriptionInputField;
	public Button buyButton;

	/// <summary>
	/// Backing field for pop; PopulateDataToUi and GetPopActionOfType read it directly, so it must
	/// be set before either runs.
	/// </summary>
	private JSONNode _pop;
	/// <summary>
	/// Set from the first file of the matching action in PopulateDataToUi; stays null when that
	/// action or its file_url is absent.
	/// </summary>
	private string _videoFileUrl;
	/// <summary>
	/// Stays null when the pop has no buy action, which turns BuyButtonTapped into a no-op.
	/// </summary>
	private string _popActionIdToBeBought;
	private UniWebView _webView;

	/// <summary>
	/// Assigning a non-null node immediately repopulates every field; assigning null only clears
	/// the stored node and leaves the UI as it was.
	/// </summary>
	public JSONNode pop {
		set {
			_pop = value;
			if (_pop != null) {
				PopulateDataToUi ();
			}
		}

		get {
			return _pop;
		}
	}

	void OnEnable ()
	{
	}

	void OnDisable ()
	{
		// Releases the sprites created in PopulateDataToUi so they are not left behind each time
		// the view is shown again.
		Destroy (popTypeImage.sprite);
		Destroy (authorImage.sprite);
	}

	public void BackButtonTapped ()
	{
		// Pops this view with the flag set to true, then re-enables the canvas named "Bottom
		// Canvas" if the scene has one with a Canvas component.
		navigationController.PopGameObject (true);
		GameObject checkThisOut = GameObject.Find ("Bottom Canvas");
		if (checkThisOut != null) {
			Canvas bottomCanvas = checkThisOut.GetComponent<Canvas> ();
			if (bottomCanvas != null) {
				bottomCanvas.enabled = true;
			}
		}
	}

	public void CloseButtonTapped ()
	{
		this.BackButtonTapped ();
	}

	public void BuyButtonTapped ()
	{
		// Nothing can be bought until PopulateDataToUi has found a buy action carrying a
		// pop_action_id.
		if (_popActionIdToBeBought == null) {
			return;
		}

		// The purchase endpoint receives an empty JSON object; the action id travels in the URL
		// path.
		string requestBody = "{}";

		Popup popup = Popup.Alloc ().Init ("Processing...", false, null);
		RestStore.Instance.SendJSONRequest (
			"https://api.backend.example/cynero/peeppop/1.0/pop_actions/" + _popActionIdToBeBought + "/buy",
			BestHTTP.HTTPMethods.Post,
			null,
			Encoding.Default.GetBytes (requestBody),
			(theRequest, theResponse) => {
			// The processing popup gets Show(false) as soon as the callback runs, before the
			// outcome is checked; a null response then ends silently.
			if (popup != null) {
				popup.Show (false);
			}

			if (theResponse != null) {
				int statusCode = theResponse.StatusCode;
				string status = statusCode + string.Empty;
				string text = theResponse.DataAsText;
				// Success is judged from the first digit of the status code, e.g. 201 becomes
				// "201" and passes, while 404 shows the raw response body in a popup.
				if (status.StartsWith ("2")) {
					JSONNode obj = JSONNode.Parse (text);
					if (obj != null) {
						JSONNode links = obj ["links"];
						// Only the href of the first entry in links is opened; a reply with an
						// empty links array does nothing.
						if (links != null && links.Count > 0) {
							JSONNode link = links [0];
							JSONNode hrefObj = link ["href"];
							if (hrefObj != null) {
								string href = hrefObj.Value;
								OpenWebView (href);
								Debug.Log ("Paypal href string: " + href);
							}
						}
					}
				} else {
					Popup.Alloc ().Init (text, true, null);
				}
			}
		});
	}

	public void PlayButtonTapped ()
	{
		if (_videoFileUrl == null) {
			Debug.Log ("video file url is null");
			return;
		}
			
		Utilities.Instance.PlayMovie (_videoFileUrl);
	}

	public void PopulateDataToUi ()
	{
		// The avatar URL is nested as owner.profile_image.file.file_url, and each level is
		// null-checked before descending.
		JSONNode owner = pop ["owner"];
		if (owner != null) {
			JSONNode profileImageObj = owner ["profile_image"];
			if (profileImageObj != null) {
				JSONNode fileObj2 = profileImageObj ["file"];
				if (fileObj2 != null) {
					JSONNode urlObj2 = fileObj2 ["file_url"];
					if (urlObj2 != null) {
						string authorProfileImageFileUrl = urlObj2.Value;
						// The request is asynchronous, so the avatar appears after this method has
						// returned and the rest of the UI is already filled.
						HTTPRequest fileRequest2 = new HTTPRequest (
							new Uri (authorProfileImageFileUrl),
							(theRequest, theResponse) => {
							if (theResponse != null) {
								Texture2D loadedTexture2d = theResponse.DataAsTexture2D;
								Sprite productPreviewSprite = Sprite.Create (loadedTexture2d, new Rect (0, 0, loadedTexture2d.width, loadedTexture2d.height), new Vector2 (loadedTexture2d.width / 2, loadedTexture2d.height / 2));
								authorImage.sprite = productPreviewSprite;
							}
						});
						fileRequest2.Send ();
					}
				}
			}
		}

		JSONNode popTypeObj = _pop ["pop_type"];
		if (popTypeObj != null) {
			string popType = popTypeObj.Value;
			// The configured id selects one bundled icon, and any other non-empty pop_type value
			// gets the other icon.
			if (popType != null && !string.Equals (popType, string.Empty)) {
				if (string.Equals (popType, "a9ed2b64-b4ef-46eb-99bb-d0e6477bb1e4")) {
					//type-richimage
					Texture2D loadedTexture2d = Resources.Load ("Graphics/demo/2x/type-richimage") as Texture2D;
					Sprite sprite = Sprite.Create (loadedTexture2d, new Rect (0, 0, loadedTexture2d.width, loadedTexture2d.height), new Vector2 (loadedTexture2d.width / 2, loadedTexture2d.height / 2));
					popTypeImage.sprite = sprite;
				} else {
					//type-saysomething
					Texture2D loadedTexture2d = Resources.Load ("Graphics/demo/2x/type-saysomething") as Texture2D;
					Sprite sprite = Sprite.Create (loadedTexture2d, new Rect (0, 0, loadedTexture2d.width, loadedTexture2d.height), new Vector2 (loadedTexture2d.width / 2, loadedTexture2d.height / 2));
					popTypeImage.sprite = sprite;
				}
			}
		}

		if (owner != null) {
			authorText.text = owner ["display_name"] == null ? string.Empty : owner ["display_name"].Value;
		}
		// These counts are copied without a null check, unlike the other fields.
		viewsValueText.text = pop ["view_count"].Value;
		likesValueText.text = pop ["like_count"].Value;

		string fileSize = null;

		// Only the first entry in pop_action_files is used; it supplies the file size, the
		// playable URL and the thumbnail URL.
		JSONNode richImagePopActionObj = GetPopActionOfType ("75f4e795-8859-48a7-b85d-8b99ce6afa83");
		if (richImagePopActionObj != null) {
			JSONNode popActionFilesObj = richImagePopActionObj ["pop_action_files"];
			if (popActionFilesObj != null && popActionFilesObj.Count > 0) {
				JSONNode popActionFileObj = popActionFilesObj [0];
				JSONNode popActionFileObj2 = popActionFileObj ["file"];
				if (popActionFileObj2 != null) {
					JSONNode previewImageObj = popActionFileObj2 ["preview_image"];
					if (popActionFileObj2 ["file_size"] != null) {
						fileSize = popActionFileObj2 ["file_size"].Value;
					}
					// Overwritten on every population, so a pop without this file clears any URL
					// left over from the previous pop.
					_videoFileUrl = popActionFileObj2 ["file_url"] != null ? popActionFileObj2 ["file_url"].Value : null;
					if (previewImageObj != null) {
						JSONNode popActionFilePreviewImageObj = previewImageObj ["file"];
						if (popActionFilePreviewImageObj != null) {
							string urlStr = popActionFilePreviewImageObj ["file_url"] != null ? popActionFilePreviewImageObj ["file_url"].Value : null;
							if (urlStr != null && !string.Equals (urlStr, string.Empty)) {
								HTTPRequest request = new HTTPRequest (
									new Uri (urlStr),
									(theRequest, theResponse) => {
										// Callback called when the request is finished
										if (theResponse != null) {
											videoThumbnailImage.texture = theResponse.DataAsTexture2D;
										}
									});
								request.Send ();
							}
						}
					}
				}
			}
		}
		if (fileSize != null) {
			// The byte count arrives as a string and is parsed here for
			// Global.CalculateFileSizeInMb to format.
			this.fileSizeText.text = Global.CalculateFileSizeInMb (double.Parse (fileSize));
		}

		JSONNode textPopActionObj = GetPopActionOfType ("5b05d11f-a3b5-47dc-b4e8-45bb9187c30c");
		if (textPopActionObj != null) {
			JSONNode popActionAttributesObj = textPopActionObj ["json_attributes"];
			if (popActionAttributesObj != null) {
				// json_attributes holds JSON encoded as a string, so its value is parsed a second
				// time to reach the text field.
				JSONNode attributeObj = JSONNode.Parse (popActionAttributesObj.Value);
				if (attributeObj != null) {
					textInputField.text = attributeObj ["text"] == null ? string.Empty : attributeObj ["text"].Value;
				}
			}
		}

		string productId = null;

		// The buy action supplies both the id used by BuyButtonTapped and, inside its
		// string-encoded attributes, the product id for the price lookup below.
		JSONNode buyPopActionObj = GetPopActionOfType ("1772757a-dd99-481f-ae77-687643529923");
		if (buyPopActionObj != null) {
			if (buyPopActionObj["pop_action_id"] != null) {
				_popActionIdToBeBought = buyPopActionObj ["pop_action_id"].Value;
			}
			JSONNode popActionAttributesObj = buyPopActionObj ["json_attributes"];
			if (popActionAttributesObj != null) {
				JSONNode attributeObj = JSONNode.Parse (popActionAttributesObj.Value);
				if (attributeObj != null) {
					productId = attributeObj ["product_id"] == null ? string.Empty : attributeObj ["product_id"].Value;
				}
			}
		} else {
			// Without a buy action, the description and buy objects are destroyed rather than
			// hidden, so they are gone for the rest of this view's lifetime.
			if (productDescriptionGameObject != null) {
				Destroy (productDescriptionGameObject);
			}
			if (buyGameObject != null) {
				Destroy (buyGameObject);
			}
		}

		// Loads the product with its variants expanded, takes the first variant's
		// payment_processor_item_id, then requests that purchasable item to fill the description
		// and button label; an empty id at either stage stops the chain.
		if (productId != null && !string.Equals (productId, string.Empty)) {
			RestStore.Instance.SendJSONRequest (
				"https://api.backend.example/cynero/products/" + productId + "?$expand=product_variants",
				BestHTTP.HTTPMethods.Get,
				null,
				null,
				(theRequest, theResponse) => {

					string paymentProcessorItemId = null;

					if (theResponse != null) {
						string theText = theResponse.DataAsText;
						if (theText != null) {
							JSONNode obj = JSONNode.Parse (theText);
							if (obj != null) {
								JSONNode productVariantsObj = obj ["product_variants"];
								if (productVariantsObj != null && productVariantsObj.AsArray != null && productVariantsObj.AsArray.Count > 0) {
									JSONNode productVariantObj = productVariantsObj [0];
									if (productVariantObj != null) {
										JSONNode paymentProcessorItemIdObj = productVariantObj ["payment_processor_item_id"];
										if (paymentProcessorItemIdObj != null) {
											paymentProcessorItemId = paymentProcessorItemIdObj.Value;
										}
									}
								}
							}
						}
					}

					if (paymentProcessorItemId != null && !string.Equals(paymentProcessorItemId, string.Empty)) {
						RestStore.Instance.SendJSONRequest (
							"https://api.backend.example/cynero/peeppop/1.0/purchasable_items/" + paymentProcessorItemId,
							BestHTTP.HTTPMethods.Get,
							null,
							null,
							(theRequest1, theResponse1) => {

								if (theResponse1 != null) {
									string theText1 = theResponse1.DataAsText;
									if (theText1 != null) {
										JSONNode obj = JSONNode.Parse (theText1);
										if (obj != null) {
											JSONNode descriptionObj = obj ["description"];
											if (descriptionObj != null) {
												productDescriptionInputField.text = descriptionObj.Value;
											}

											string priceString = null;
											JSONNode priceObj = obj ["price"];
											if (priceObj != null) {
												priceString = priceObj.Value;
											}

											string currencyString = null;
											JSONNode currencyObj = obj ["currency"];
											if (currencyObj != null) {
												currencyString = currencyObj.Value;
											}

											// Currency and price are joined without a separator,
											// e.g. "USD" and "1.99" produce "Buy (USD1.99)", and
											// with both missing the label becomes "Buy ()".
											string buyingPriceString = "Buy (";
											if (currencyString != null) buyingPriceString += currencyString;
											if (priceString != null) buyingPriceString += priceString;
											buyingPriceString += ")";

											if (buyButton != null) {
												Text buyButtonText = buyButton.GetComponentInChildren<Text> ();
												if (buyButtonText != null) {
													buyButtonText.text = buyingPriceString;
												}
											}
										}
									}
								}
							});
					}
				});
		}
	}

	/// <summary>
	/// Walks pop_pop_actions in order and returns the inner pop_action object of the first entry
	/// whose pop_action_type equals the given id, or null when none matches.
	/// </summary>
	JSONNode GetPopActionOfType(string popActionVocabId) {
		JSONNode popActionObj = null;
		JSONArray popActionsArray = _pop ["pop_pop_actions"].AsArray;
		int count = popActionsArray.Count;
		for (int i = 0; i < count; i++) {
			JSONNode popAction = popActionsArray [i];
			JSONNode popActionData = popAction ["pop_action"];
			if (popActionData != null) {
				JSONNode popActionTypeObj = popActionData ["pop_action_type"];
				if (string.Equals ((string)popActionTypeObj, popActionVocabId)) {
					popActionObj = popActionData;
					break;
				}
			}
		}
		return popActionObj;
	}

	void OpenWebView (string url) {
		// The web view component is reused across purchases, and handlers are attached only when
		// it is first added, so repeated buys do not subscribe twice.
		_webView = gameObject.GetComponent<UniWebView> ();
		if (_webView == null) {
			_webView = gameObject.AddComponent<UniWebView> ();
			_webView.OnReceivedMessage += OnReceivedMessage;
			_webView.OnLoadComplete += OnLoadComplete;
			_webView.OnEvalJavaScriptFinished += OnEvalJavaScriptFinished;
		}

		_webView.url = url;
		_webView.SetSpinnerLabelText("Loading...");
		_webView.SetShowSpinnerWhenLoading(true);
		_webView.Load ();
		_webView.ShowToolBar(true);
		// The view is shown right after Load starts, so the spinner covers the page while it
		// loads.
		_webView.Show(false, UniWebViewTransitionEdge.None, 0.4f, null);
	}

	void OnReceivedMessage (UniWebView webView, UniWebViewMessage message) {
		Debug.Log ("On Receive Message " + message.rawMessage);
	}

	void OnLoadComplete (UniWebView webView, bool success, string errorMessage) {
		Debug.Log ("On Load Complete " + (success ? "is success" : "failed"));
		if (success) {
			Debug.Log ("completed url: " + webView.url);
			// Only pages whose current URL ends in ok.html or cancel.html close the web view and
			// report the result; any other page leaves it open for the user to continue.
			if (webView.currentUrl.EndsWith("ok.html")) {
				webView.HideToolBar(false);
				webView.Hide (false, UniWebViewTransitionEdge.None, 0.4f, null);
				Popup.Alloc ().Init ("Payment is successful", true, null);
			} else if (webView.currentUrl.EndsWith("cancel.html"))  {
				webView.HideToolBar(false);
				webView.Hide (false, UniWebViewTransitionEdge.None, 0.4f, null);
				Popup.Alloc ().Init ("Payment is cancelled", true, null);
			}
		} else {
			Debug.Log ("Something wrong in webview loading: " + errorMessage);
			// A failed load shows the error message in a popup but leaves the web view on screen.
			Popup.Alloc ().Init (errorMessage, true, null);
		}
	}

	void OnEvalJavaScriptFinished (UniWebView webView, string result) {
	}
}
