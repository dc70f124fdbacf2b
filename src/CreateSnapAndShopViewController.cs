using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine.UI;
using UnityEngine.Networking;
using BestHTTP;

public class CreateSnapAndShopViewController : ViewController, Prinovio.ITableViewDataSource {
	private const int NUMBER_OF_ROWS = 5;
	private const string GOOGLE_API_KEY = "YOUR_GOOGLE_API_KEY";

	public delegate void OnFinishAddQuotedPrice();
	private delegate void OnFinishJsonRequest(string jsonString);

	public OnFinishAddQuotedPrice onFinishAddQuotedPriceDelegate;
	public GameObject tableViewGameObject;
	public InputFieldCell inputFieldCellPrefab;
	public AddressInputFieldCell addressInputFieldCellPrefab;
	public MultiLineInputFieldCell multiLineInputFieldCellPrefab;
	public JsonData imageJsonData;
	public bool isLiteMode;
	public string popId;

	private string _price = string.Empty;
	private string _placeName = string.Empty;
	private string _address = string.Empty;
	private string _productTitle = string.Empty;
	private string _itemDescription = string.Empty;
	private Prinovio.TableView _tableView;
	private InputFieldCell _priceInputFieldCell;
	private InputFieldCell _placeNameInputFieldCell;
	private InputFieldCell _titleInputFieldCell;
	private AddressInputFieldCell _addressInputFieldCell;
	private MultiLineInputFieldCell _multiLineInputFieldCell;
	private List<string> _placeNames;
	private bool _isActivateFirstInputField;
	private bool _isGetAddress = true;
	private bool _isGetPlace = true;
	private Popup _locationErrorPopup;
	private HTTPRequest _currentRequest;

	private void Update() {
		#if UNITY_ANDROID
		if (Input.GetKeyDown(KeyCode.Escape)) {
			BackButtonTapped();
		}
		#endif
	}

	public override void ViewDidLoad () {
		base.ViewDidLoad();
		_isActivateFirstInputField = true;
		_tableView = tableViewGameObject.GetComponentInChildren<Prinovio.TableView>();
		_tableView.dataSource = this;
		CreatePopManager createPopManager = GetComponent<CreatePopManager>();
		if (createPopManager != null) {
			createPopManager.SetNumberOfTags(0);
			createPopManager.SetDefaultShareButtonText();
		}
	}

	public override void ViewDidAppear () {
		base.ViewDidAppear();

		LogManager.Instance.PageEnter(LogReference.Event.PageCreateSnapAndShopPop);

		if (_isActivateFirstInputField) {
			if (_priceInputFieldCell != null) {
				_priceInputFieldCell.ActivateInputField();
			}
			_isActivateFirstInputField = false;
		}
	}

	public override void ViewWillDisappear () {
		base.ViewWillDisappear();
		LogManager.Instance.PageExit(LogReference.Event.PageCreateSnapAndShopPop);
	}

	public void BackButtonTapped() {
		CreatePopManager createPopManager = GetComponent<CreatePopManager>();
		if (createPopManager != null) {
			createPopManager.Cancel();
		}

		if (_currentRequest != null) {
			_currentRequest.Abort();
			_currentRequest = null;
		}

		Spinner.HideStatic();
		navigationController.PopGameObject(true);
	}

	public void SubmitButtonTapped() {
		if (_price == null || _price.Equals(string.Empty) || _placeName == null || _placeName.Equals(string.Empty)) {
			Popup.Alloc().Init(LanguageManager.Instance.Get("FillInPriceAndPlaceName"), LanguageManager.Instance.Get("Close"), null, null, null, true);
			return;
		}

		try {
			double p = double.Parse(_price);
		} catch (Exception e) {
			if (e is OverflowException) {
				Popup.Alloc().Init(LanguageManager.Instance.Get("PriceTooLarge"), LanguageManager.Instance.Get("Close"), null, null, null, true);
			}
			if (e is ArgumentNullException) {
				Popup.Alloc().Init(LanguageManager.Instance.Get("PriceIsNull"), LanguageManager.Instance.Get("Close"), null, null, null, true);
			}
			if (e is FormatException) {
				Popup.Alloc().Init(LanguageManager.Instance.Get("PriceIncorrectFormat"), LanguageManager.Instance.Get("Close"), null, null, null, true);
			}
			return;
		}

		if (isLiteMode) {
			JsonData jsonData = CreateSnapAndShopPopActionJsonData(popId);
			byte[] bodyData = System.Text.Encoding.Default.GetBytes(JsonMapper.ToJson(jsonData)); 
			Spinner.ShowStatic(true);
			string createPopURI = "https://api.app-backend.example/api/1.0/pop_actions";
			_currentRequest = RestStore.Instance.SendJSONRequest(createPopURI, HTTPMethods.Post, null, bodyData, delegate(HTTPRequest theReq, HTTPResponse theResp) {
				Main main = FindObjectOfType<Main>();
				bool success = main.HandleRequestError(theReq, theResp, true);
				if (success) {
					navigationController.PopGameObject(true, delegate {
						if (onFinishAddQuotedPriceDelegate != null) {
							onFinishAddQuotedPriceDelegate();
						}
					});
				}

				Spinner.Instance.Hide();
			}, 0, true);
		} else {
			JsonData popActionJsonData = CreateSnapAndShopPopActionJsonData(null);
			JsonData popActions = new JsonData();
			JsonData wrapper = new JsonData();
			wrapper["pop_action"] = popActionJsonData;
			popActions.Add(wrapper);
			CreatePopManager createPopManager = GetComponent<CreatePopManager>();
			if (createPopManager != null) {
				createPopManager.CreatePop(Main.POP_TYPE.shop, popActions, imageJsonData, null);
			}
		}

		LogManager.Instance.ButtonClick(LogReference.Event.ButtonCreateSnapAndShopSubmit);
	}

	public int GetNumberOfRowsForTableView(Prinovio.TableView tableView) {
		if (isLiteMode) {
			return 3;
		} else {
			return NUMBER_OF_ROWS;
		}
	}

	public float GetHeightForRowInTableView(Prinovio.TableView tableView, int row) {
		if (row == 4 && row != GetAddressRow()) {
			RectTransform rTransform = multiLineInputFieldCellPrefab.transform as RectTransform;
			return rTransform.rect.height;
		} else if (row == GetAddressRow()) {
			RectTransform rTransform = addressInputFieldCellPrefab.transform as RectTransform;
			return rTransform.rect.height;
		} else {
			RectTransform rTransform = inputFieldCellPrefab.transform as RectTransform;
			return rTransform.rect.height;
		}
	}

	InputFieldCell CreateCell() {
		InputFieldCell inputFieldCell = Instantiate(inputFieldCellPrefab);
		inputFieldCell.name = "InputFieldCell";
		inputFieldCell.onInputFieldFinishEditDelegate += OnInputFieldCellInputFieldFinishEdit;

		return inputFieldCell;
	}

	public Prinovio.TableViewCell GetCellForRowInTableView(Prinovio.TableView tableView, int row) {
		if (row < 4 && row != GetAddressRow()) {
			
			if (row == 0) {
				if (_priceInputFieldCell == null) {
					_priceInputFieldCell = CreateCell();
				}
				_priceInputFieldCell.row = row;
				LocalizedText localizedText = _priceInputFieldCell.localizedText;
				localizedText.SetLocalizedID("EnterPrice");
				_priceInputFieldCell.inputField.text = _price;

				// set input type to decimal
				_priceInputFieldCell.inputField.contentType = InputField.ContentType.DecimalNumber;

				return _priceInputFieldCell;
			} else if (row == 1) {
				if (_placeNameInputFieldCell == null) {
					_placeNameInputFieldCell = CreateCell();
				}
				_placeNameInputFieldCell.row = row;

				LocalizedText localizedText = _placeNameInputFieldCell.localizedText;
				localizedText.SetLocalizedID("EnterPlaceName");
				_placeNameInputFieldCell.inputField.text = _placeName;
				_placeNameInputFieldCell.inputField.contentType = InputField.ContentType.Standard;

				if (_isGetPlace) {
					GetPlaceFromServer();
					_isGetPlace = false;
				}

				return _placeNameInputFieldCell;
			} else if (row == 3) {
				if (_titleInputFieldCell == null) {
					_titleInputFieldCell = CreateCell();
				}
				_titleInputFieldCell.row = row;
				
				LocalizedText localizedText = _titleInputFieldCell.localizedText;
				localizedText.SetLocalizedID("EnterProductTitleOptional");
				_titleInputFieldCell.inputField.text = _productTitle;
				_titleInputFieldCell.inputField.contentType = InputField.ContentType.Standard;

				return _titleInputFieldCell;
			}

		} else if (row == GetAddressRow()) {
			if (_addressInputFieldCell == null) {
				_addressInputFieldCell = Instantiate(addressInputFieldCellPrefab) as AddressInputFieldCell;
				_addressInputFieldCell.name = "InputFieldCell";
				_addressInputFieldCell.onLocationButtonTappedDelegate += OnAddressInputFieldCellLocationButtonTapped;
				_addressInputFieldCell.onInputFieldFinishEditDelegate += OnInputFieldCellInputFieldFinishEdit;
			}
			_addressInputFieldCell.row = row;

			LocalizedText localizedText = _addressInputFieldCell.localizedText;
			if (localizedText != null) {
				localizedText.SetLocalizedID("EnterAddressOptional");
				_addressInputFieldCell.inputField.text = _address;
			}

			if (_isGetAddress) {
				GetAddressFromServer();
				_isGetAddress = false;
			}

			return _addressInputFieldCell;
		} else {
			if (_multiLineInputFieldCell == null) {
				_multiLineInputFieldCell = Instantiate(multiLineInputFieldCellPrefab) as MultiLineInputFieldCell;
				_multiLineInputFieldCell.name = "MultiLineInputFieldCell";
				_multiLineInputFieldCell.onInputFieldFinishEditDelegate += OnInputFieldCellInputFieldFinishEdit;
			}
			_multiLineInputFieldCell.row = row;

			LocalizedText localizedText = _multiLineInputFieldCell.GetComponentInChildren<LocalizedText>();
			if (localizedText != null) {
				localizedText.SetLocalizedID("EnterItemDescriptionOptional");
				_multiLineInputFieldCell.inputField.text = _itemDescription;
			}

			return _multiLineInputFieldCell;
		}

		Prinovio.TableViewCell cell = null;
		return cell;
	}

	public void OnAddressInputFieldCellLocationButtonTapped(AddressInputFieldCell cell) {
		Spinner.Instance.Show();
		GetAddressFromServer();
	}

	void GetAddressFromServer() {
		StartCoroutine(Utilities.Instance.GetLocationCoroutine(delegate(float lat, float log, string error) {
			if (error != null) {
				if (_locationErrorPopup == null) {
					_locationErrorPopup = Popup.Alloc().Init(error, LanguageManager.Instance.Get("Close"), null, null, delegate(int idx) {
						_locationErrorPopup = null;
					}, true);
				}

				Spinner.Instance.Hide();
			} else {
				string endPoint = "https://maps.googleapis.com/maps/api/geocode/json?latlng=" + lat.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + log.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&language=en&" + "key=" + GOOGLE_API_KEY;
				if (gameObject.activeInHierarchy) {
					StartCoroutine(PerformRequestCoroutine(endPoint, OnFinishGeocodeJsonRequest));
				}
			}
		}, 2f));
	}

	void OnFinishGeocodeJsonRequest(string jsonString) {
		if (jsonString != null) {
			ParseJsonStringToGetAddress(jsonString);
		}
	}

	void GetPlaceFromServer() {
		StartCoroutine(Utilities.Instance.GetLocationCoroutine(delegate(float lat, float log, string error) {
			if (error != null) {
				if (_locationErrorPopup == null) {
					_locationErrorPopup = Popup.Alloc().Init(error, LanguageManager.Instance.Get("Close"), null, null, delegate(int idx) {
						_locationErrorPopup = null;
					}, true);
				}
			} else {
				string endPoint = "https://maps.googleapis.com/maps/api/place/nearbysearch/json?location=" + lat.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + log.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&language=en" + "&radius=500&types=establishment&" + "key=" + GOOGLE_API_KEY;
				if (gameObject.activeInHierarchy) {
					StartCoroutine(PerformRequestCoroutine(endPoint, OnFinishGetPlaceJsonRequest));
				}
			}
		}, 2f));
	}

	void OnFinishGetPlaceJsonRequest(string jsonString) {
		if (jsonString != null) {
			ParseJsonStringToGetPlaceName(jsonString);
		}
	}

	int GetAddressRow() {
		return 2;
	}

	public void OnInputFieldCellInputFieldFinishEdit(InputFieldCell cell) {
		int row = cell.row;
		string text = cell.inputField.text;
		if (row == 0) {
			_price = text;
		} else if (row == 1) {
			_placeName = text;
		} else if (row == 2) {
			_address = text;
		} else if (row == 3) {
			_productTitle = text;
		} else if (row == 4) {
			_itemDescription = text;
		}
	}

	JsonData CreateSnapAndShopPopActionJsonData(string popId) {
		JsonData popActionJsonData = new JsonData();
		popActionJsonData["pop_action_type"] = "8fabfbdb-87f1-4071-a86e-6b9a58f26657";
		JsonData attributesJsonData = new JsonData();
		attributesJsonData["price"] = _price;
		attributesJsonData["place_name"] = _placeName;
		attributesJsonData["address"] = _address;
		attributesJsonData["product_title"] = _productTitle;
		attributesJsonData["item_description"] = _itemDescription;
		popActionJsonData["json_attributes"] = JsonMapper.ToJson(attributesJsonData);
		popActionJsonData["owner"] = PlayerPrefs.GetString("username");
		if (popId != null && !popId.Equals(string.Empty)) {
			popActionJsonData["pop_pop_actions"] = Utilities.Instance.CreatePopPopActionsJsonData(popId);
		}
		return popActionJsonData;
	}

	IEnumerator PerformRequestCoroutine(string uriString, OnFinishJsonRequest theDelegate) {
		if (uriString == null) {
			yield break;
		}

		HTTPRequest req = new HTTPRequest(new Uri(uriString), HTTPMethods.Get);
		if (gameObject.activeInHierarchy && gameObject.activeSelf) {
			req.Send();
			yield return StartCoroutine(req);

			Main main = FindObjectOfType<Main>();
			bool success = main.HandleRequestError(req, req.Response, true);
			if (success) {
				string jsonString = req.Response.DataAsText;
				if (theDelegate != null) {
					theDelegate(jsonString);
				}
			}
		}

		if (Spinner.Instance.IsShowing()) {
			Spinner.Instance.Hide();
		}
	}
		
	InputField FocusedInputField() {
		if (_priceInputFieldCell.inputField.isFocused) {
			return _priceInputFieldCell.inputField;
		} else if (_placeNameInputFieldCell.inputField.isFocused) {
			return _placeNameInputFieldCell.inputField;
		} else if (_titleInputFieldCell.inputField.isFocused) {
			return _titleInputFieldCell.inputField;
		} else if (_multiLineInputFieldCell.inputField.isFocused) {
			return _multiLineInputFieldCell.inputField;
		} else if (_addressInputFieldCell.inputField.isFocused) {
			return _addressInputFieldCell.inputField;
		} else {
			return null;
		}
	}

	void ParseJsonStringToGetAddress(string jsonString) {
		JsonData jsonData = JsonMapper.ToObject(jsonString);
		if (jsonData != null && jsonData.IsObject) {
			jsonData = jsonData["results"];
			if (jsonData != null && jsonData.IsArray && jsonData.Count > 0) {
				jsonData = jsonData[0];
				if (jsonData.IsObject) {
					jsonData = jsonData["formatted_address"];
					if (jsonData != null && jsonData.IsString) {
						_address = (string)jsonData;
						string currentPrice = string.Empty;
						if (_priceInputFieldCell != null) {
							currentPrice = _priceInputFieldCell.inputField.text;
						}

						if (_addressInputFieldCell != null) {
							_addressInputFieldCell.SetInputFieldText(_address);
						}

						// hack to fix setting another input field text changes the content of previous input field
						if (_priceInputFieldCell != null) {
							_priceInputFieldCell.SetInputFieldText(currentPrice);
						}
					}
				}
			}
		}
	}

	void ParseJsonStringToGetPlaceName(string jsonString) {
		if (_placeNames == null) {
			_placeNames = new List<string>();
		}

		_placeNames.Clear();

		JsonData jsonData = JsonMapper.ToObject(jsonString);
		if (jsonData != null && jsonData.IsObject) {
			jsonData = jsonData["results"];
			if (jsonData != null && jsonData.IsArray && jsonData.Count > 0) {
				for (int i = 0; i < jsonData.Count; i++) {
					JsonData itemJsonData = jsonData[i];
					if (itemJsonData.IsObject) {
						itemJsonData = itemJsonData["name"];
						if (itemJsonData != null && itemJsonData.IsString) {
							_placeNames.Add((string)itemJsonData);
						}
					}
				}
			}
		}
			
		if (_placeNames.Count > 0) {
			_placeName = _placeNames[0];

			string currentPrice = string.Empty;
			if (_priceInputFieldCell != null) {
				currentPrice = _priceInputFieldCell.inputField.text;
			}
			if (_placeNameInputFieldCell != null) {
				_placeNameInputFieldCell.SetInputFieldText(_placeName);
			}
			if (_priceInputFieldCell != null) {	// hack to fix setting another input field text changes the content of previous input field
				_priceInputFieldCell.SetInputFieldText(currentPrice);
			}
		}
	}

	IEnumerator ActivateInputFieldAfterDelay(InputField field, float delay) {
		yield return new WaitForSeconds(delay);

		if (field != null) {
			field.ActivateInputField();
		}
	}
}
