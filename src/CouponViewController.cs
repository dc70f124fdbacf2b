/*
 * Shows a coupon detail screen for a pop. ShowCouponPop fetches the pop JSON, pushes the coupon
 * panel and gives it the pop node and a score, and Start then parses that node. Parsing reuses a
 * coupon saved in PlayerPrefs under the pop id if there is one. Otherwise it reads the coupon
 * action's templates and asks the server whether this user already owns an instance of any of
 * them. If not, it picks a template by coupon type or falls back to a default, then issues it.
 * Redeeming posts a typed store code against the saved instance id.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using SimpleJSON;
using Vuforia;
using System.Linq;

public class CouponViewController : PopDetailViewController {

	/// <summary>
	/// Localization keys used only when no template wins and the coupon has no default entry.
	/// </summary>
	private const string DEFAULT_TITLE_KEY = "Coupon";
	private const string DEFAULT_MESSAGE_KEY = "NoCouponMessage";
	private JSONNode _pop;
	public JSONNode popNode { get { return _pop; } set { _pop = value;} }
	/// <summary>
	/// The value that every condition of a WithCondition template is tested against.
	/// </summary>
	public int Score { get; set;}

	public Text titleText;
	public LocalizedText defaultMessageLocalizedText;
	public Image image;
	public InputField storeCodeInputField;
	public Button redeemButton;

	private Coupon _coupon;

	/// <summary>
	/// Values are cast from the integer "type" field of the coupon JSON; a value outside 0..2
	/// matches none of the branches in ParseCoupon, so nothing is issued or shown.
	/// </summary>
	public enum CouponType{
		NoCondition = 0,
		Percentage,
		WithCondition
	};

	#region Unity life cycle
	void Start(){
		// The store code field and the no-coupon message start hidden; RedeemButtonTapped and
		// ParseDefault reveal them.
		storeCodeInputField.gameObject.SetActive(false);
		defaultMessageLocalizedText.gameObject.SetActive(false);
		Parse();
	}

	void Update()
	{
		// Escape behaves like BackButtonTapped, hiding any spinner a pending request may have left
		// before popping the panel.
		if(Input.GetKeyDown(KeyCode.Escape))
		{
			Spinner.HideStatic();
			PopGameObject(true);
		}
	}
	#endregion

	/// <summary>
	/// A null id returns before any spinner or request. Parse in Start reads popNode, so the push
	/// callback that sets popNode and Score must run before the panel starts.
	/// </summary>
	public static void ShowCouponPop(string couponPopId, int score){
		
		if(couponPopId == null){
			return;
		}

		Spinner.Instance.Show();

		RestStore.Instance.SendJSONRequest(
			string.Format( "https://api.popservice.example/company/app/1.0/pops/{0}?$expand=pop_pop_actions/pop_action", couponPopId ),
			BestHTTP.HTTPMethods.Get,
			null,
			null,
			delegate(BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp)
			{
				// The spinner is hidden before the status check, so it is off on both the error
				// and success paths.
				Spinner.Instance.Hide();
				if ( HTTPStatus.IsError( req, resp ) )
				{
					Popup.Alloc().Init(
						HTTPStatus.GetErrorDescription( req, resp ),
						LanguageManager.Instance.Get( "Close" ),
						null );
				}
				else
				{
					string txt = resp.DataAsText;
					JSONNode pktData = JSONNode.Parse( txt );
					
					Main.Instance.navigationController.PushGameObject( "Prefabs/CouponPanel", true, null, delegate( GameObject gameObject ) {

						CouponViewController couponViewController = gameObject.GetComponent<CouponViewController>();
						couponViewController.popNode = pktData;
						couponViewController.Score = score;
					});
				}
			}, eBISForceUpdateTimeIntervalType.EQUAL_TO_POP_CACHING_DURATION
		);
	}

	public void BackButtonTapped(){
		Spinner.HideStatic();
		PopGameObject(true);
	}

	public void RedeemButtonTapped(){
		// The field is cleared and focused on each tap; when editing ends,
		// OnStoreCodeInputFieldEndEdit triggers RedeemCoupon.
		storeCodeInputField.text = string.Empty;
		storeCodeInputField.gameObject.SetActive(true);
		storeCodeInputField.ActivateInputField();
	}

	/// <summary>
	/// Runs for any end of editing, including empty text; RedeemCoupon rejects the empty case
	/// itself.
	/// </summary>
	public void OnStoreCodeInputFieldEndEdit( string str)
	{
		RedeemCoupon();
	}



	protected override string GetResourcePrimaryReferenceId() {
		return popNode.GetValueAsString( "pop_id" );
	}

	private void Parse(){

		try{
			string popId = popNode.GetValueAsString("pop_id");
			// A coupon saved earlier for this pop takes priority, so reopening the pop shows the
			// same coupon without any server request.
			if(Coupon.HasSavedCoupon(popId)){

				_coupon = Coupon.NewFromPlayerPrefs(popId);
				SetTitle(_coupon.Title);
				SetImage(_coupon.Image);

			}else{
				// Only the pop action with this fixed id is read; the "coupon" object in its
				// attributes holds the templates, the type and the optional default.
				JSONNode coupon = popNode.GetPopAction("8fabfbdb-87f1-4071-a86e-6b9a58f26657").GetJsonAttributes()["coupon"] as JSONNode;

				if(coupon == null){
					Debug.LogError("coupon is null");
					return;
				}

				ParseCoupon(coupon);
			}


		}catch(System.Exception e){
			Debug.LogError("pop node is null");
		}
	}

	private void ParseCoupon(JSONNode coupon){

		JSONNode couponArray = coupon["coupon_templates"];
		if(couponArray == null || couponArray.AsArray == null){
			Debug.LogError("Coupon array missing");
			return;
		}

		JSONArray count = couponArray.AsArray;
		// A missing or empty template array stops parsing here, before the coupon type is read.
		int c = count.Count;
		if(c == 0){
			Debug.LogError("coupon array count 0");
			return;
		}
			
		// Only non-empty template ids are collected; templates without an id can still be chosen
		// below and are then shown locally by IssueCoupon.
		List<string> templateIds = new List<string>();
		for(int i = 0; i < c; i++){
			string s = count[i].GetValueAsString("coupon_template_id");
			if(!string.IsNullOrEmpty(s)){
				templateIds.Add(s);
			}
		}

		// With no ids there is nothing to look up on the server, so the type-based choice runs
		// directly; for example, type 1 casts to Percentage.
		if( templateIds.Count == 0 ){
			CouponType couponType = (CouponType)(coupon.GetValueAsInt("type"));

			JSONNode def = coupon["default"];
			if(couponType == CouponType.NoCondition){	//no condition
				ParseNoConditionCoupon(count);
			}

			if(couponType == CouponType.Percentage){	//percentage	
				ParsePercentageCoupon(count, def);
			}

			if(couponType == CouponType.WithCondition){	//with coditions
				ParseWithConditionCoupon(count, def);
			}
		}else{

			Spinner.ShowStatic();

			// Asks for this user's existing instances of any listed template, expanding each
			// template and its static image; the owner is the saved "username" preference.
			string uri = "https://api.popservice.example/company/app/1.0/coupon_instances?$expand=coupon_template/static_coupon_image&coupon_template[in]=" + string.Join( ",", templateIds.ToArray() ) + "&owner_id=" + PlayerPrefs.GetString("username");
			Debug.Log("Restore coupon URI " + uri);

			//check if first coupon is downloaded already
			RestStore.Instance.SendJSONRequest(
				uri,
				BestHTTP.HTTPMethods.Get,
				null,
				null,
				delegate(BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp)
				{
					if ( HTTPStatus.IsError( req, resp ) )
					{
						Popup.Alloc().Init(
							HTTPStatus.GetErrorDescription( req, resp ),
							LanguageManager.Instance.Get( "Close" ),
							null );
					}
					else
					{
						string txt = resp.DataAsText;
						
						if(txt != null){
							JSONNode response = JSONNode.Parse(txt);
							
							// If the user already owns an instance, the first one returned is
							// shown and saved instead of issuing a new coupon.
							if(response != null && response.AsArray != null && response.AsArray.Count > 0 ){
								
								JSONNode instance = response[0];
								try{
									JSONNode template = instance["coupon_template"];
									SetTitle( template.GetValueAsString("description") );
									SetImage( template["static_coupon_image"].GetValueAsString("url") );
									
									_coupon = new Coupon();
									_coupon.SetServerInstance(instance);
									_coupon.SaveToPlayerPrefs(popNode.GetValueAsString("pop_id"));

								}catch(System.Exception e){
									Debug.LogError("coupon template parse error");
								}
								
							}else{

								// No existing instance: the same type-based choice as the branch
								// without template ids.
								CouponType couponType = (CouponType)(coupon.GetValueAsInt("type"));
								
								JSONNode def = coupon["default"];
								if(couponType == CouponType.NoCondition){	//no condition
									ParseNoConditionCoupon(count);
								}
								
								if(couponType == CouponType.Percentage){	//percentage	
									ParsePercentageCoupon(count, def);
								}
								
								if(couponType == CouponType.WithCondition){	//with coditions
									ParseWithConditionCoupon(count, def);
								}

							}

						}

					}
					
					// Placed after both branches, so the spinner is hidden whether the request
					// failed or succeeded.
					Spinner.HideStatic();
				}, eBISForceUpdateTimeIntervalType.EQUAL_TO_POP_CACHING_DURATION
			);

			
 		}
	}

	private void ParseNoConditionCoupon(JSONArray couponArray){

		// Uses only the first template; any others in the array are ignored for this type.
		JSONNode theItem = couponArray[0];
		IssueCoupon(theItem);

	}

	private void ParsePercentageCoupon(JSONArray couponArray, JSONNode def){

		JSONNode theItem = couponArray[0];
		// The rate is clamped to 0..100, and Random.Range with int arguments excludes 100, so r is
		// 0..99. With rate 30, r 0..29 wins and 30..99 loses; rate 0 never wins and rate 100
		// always wins.
		int rate = Mathf.Clamp(theItem.GetValueAsInt("percentage"), 0, 100);
		int r = Random.Range(0, 100);

		if(r < rate){
			Debug.Log("% coupon - win: " + r);
			IssueCoupon(theItem);
		}else{
			Debug.Log("% coupon - lose: " + r);
			ParseDefault(def);
		}

	}

	private void ParseWithConditionCoupon(JSONArray couponArray, JSONNode def){
		
		JSONNode winItem = null;
		int count = couponArray.Count;
		// Templates are tried in array order and the first one whose conditions all hold wins; a
		// template with no "conditions" key is skipped.
		for(int i = 0; i < count; i++){

			JSONNode item = couponArray[i];
			JSONNode conditions = item["conditions"];
			if(conditions == null){
				continue;
			}

			int conditionCount = conditions.Count;
			List<CouponCondition> couponConditions = new List<CouponCondition>();
			for(int j = 0; j < conditionCount; j++){
				// Each condition is checked against Score, and the first false one abandons this
				// template. winItem is set only after the last condition passes; with conditions
				// [a, b], a true and b false, the loop breaks at j = 1.
				CouponCondition condition = new CouponCondition(conditions[j]);
				condition.param = Score;
				if(!condition.IsTrue()){
					break;
				}else{
					if(j == conditionCount - 1){
						winItem = item;
					}
				}
			}

			if(winItem != null){
				break;
			}
		}

		if(winItem == null){
			ParseDefault(def);
		}else{
			IssueCoupon(winItem);
		}
	}

	/// <summary>
	/// Without a default, the title goes back to its localization key and the no-coupon message is
	/// shown; a default entry is issued the same way as a winning template.
	/// </summary>
	private void ParseDefault(JSONNode def){
		//no win

		if(def == null){ //forever loser
			LocalizedText txt = titleText.GetComponent<LocalizedText>();
			if(txt != null){
				txt.SetLocalizedID(DEFAULT_TITLE_KEY);
			}

			defaultMessageLocalizedText.gameObject.SetActive(true);
			defaultMessageLocalizedText.SetLocalizedID(DEFAULT_MESSAGE_KEY);

		}else{
			IssueCoupon(def);
		}
	}

	private void ParseTitle(JSONNode item){
		SetTitle(item.GetValueAsString("title"));
	}

	private void SetTitle(string txt){
		// Any LocalizedText on the title is destroyed before the server-provided string is
		// assigned directly to the Text.
		LocalizedText lt = titleText.GetComponent<LocalizedText>();
		if(lt != null){
			GameObject.Destroy(lt);
		}

		titleText.text = txt;
	}

	private void ParseImage(JSONNode item){
		SetImage(item.GetValueAsString("image"));
	}

	private void SetImage(string img){
		// Without a WebImageBehaviour on the image nothing is downloaded; the download is given
		// "/coupons" along with the URL.
		WebImageBehaviour imageBehav = image.GetComponent<WebImageBehaviour>();
		if(imageBehav == null){
			return;
		}

		imageBehav.DownloadImage( img, "/coupons");
	}

	private void IssueCoupon(JSONNode theItem){
		string templateId = theItem.GetValueAsString("coupon_template_id");
		// A template without an id is display-only: its title and image are shown and the redeem
		// button is hidden, and no Coupon is created or saved.
		if(string.IsNullOrEmpty(templateId)){
			ParseTitle(theItem);
			ParseImage(theItem);
			redeemButton.gameObject.SetActive(false);

		}else{

			// POST with no body; the reply is stored as the instance next to the template and
			// saved under the pop id, so Parse reuses it next time.
			Spinner.ShowStatic();
			//issue coupon POST to server
			RestStore.Instance.SendJSONRequest(
				"https://api.popservice.example/company/app/1.0/coupon_templates/" + templateId + "/issue",
				BestHTTP.HTTPMethods.Post,
				null,
				null,
				delegate(BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp)
				{
					if ( HTTPStatus.IsError( req, resp ) )
					{
						Popup.Alloc().Init(
							HTTPStatus.GetErrorDescription( req, resp ),
							LanguageManager.Instance.Get( "Close" ),
							null );
					}
					else
					{
						string txt = resp.DataAsText;
						
						JSONNode pktData = JSONNode.Parse( txt ) as JSONNode;
						
						ParseTitle(theItem);
						ParseImage(theItem);

						_coupon = new Coupon();
						_coupon.SetTemplate(theItem);
						_coupon.SetInstance(pktData);
						_coupon.SaveToPlayerPrefs(popNode.GetValueAsString("pop_id"));
					}
					Spinner.HideStatic();
				}, eBISForceUpdateTimeIntervalType.EQUAL_TO_POP_CACHING_DURATION
			);
		}
	}

	private static string EscapeJsonString(string s){
		System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length + 8);
		foreach(char ch in s){
			switch(ch){
			case '"': sb.Append("\\\""); break;
			case '\\': sb.Append("\\\\"); break;
			case '\n': sb.Append("\\n"); break;
			case '\r': sb.Append("\\r"); break;
			case '\t': sb.Append("\\t"); break;
			case '\b': sb.Append("\\b"); break;
			case '\f': sb.Append("\\f"); break;
			default:
				if(ch < 0x20){
					sb.Append("\\u").Append(((int)ch).ToString("x4"));
				}else{
					sb.Append(ch);
				}
				break;
			}
		}
		return sb.ToString();
	}

	private void RedeemCoupon(){

		// Both guards hide the field again, so the user must tap Redeem to retry.
		if(string.IsNullOrEmpty( storeCodeInputField.text )){
			Popup.Alloc().Init(LanguageManager.Instance.Get("StoreCodeEmpty"), LanguageManager.Instance.Get("Close"), null);
			storeCodeInputField.gameObject.SetActive(false);
			return;
		}

		if(_coupon == null || string.IsNullOrEmpty( _coupon.CouponInstanceId )){
			Popup.Alloc().Init(LanguageManager.Instance.Get("InvalidCoupon"), LanguageManager.Instance.Get("Close"), null);
			storeCodeInputField.gameObject.SetActive(false);
			return;
		}

		Spinner.ShowStatic();

		// Escaping keeps the body valid JSON; the code ab"c becomes {"store_code":"ab\"c"}.
		string body = "{\"store_code\":\"" + EscapeJsonString( storeCodeInputField.text ) + "\"}";
		Debug.Log("post body: " + body);

		string uri = string.Format("https://api.popservice.example/company/app/1.0/coupon_instances/{0}/redeem", _coupon.CouponInstanceId);
		Debug.Log("redeem uri: " + uri);

		RestStore.Instance.SendJSONRequest(
			uri, //post
			BestHTTP.HTTPMethods.Post,
			null,
			System.Text.Encoding.Default.GetBytes( body ),
			delegate(BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp)
			{
				if ( HTTPStatus.IsError( req, resp ) )
				{
					Popup.Alloc().Init(
						HTTPStatus.GetErrorDescription( req, resp ),
						LanguageManager.Instance.Get( "Close" ),
						null );
				}
				else
				{
					string txt = resp.DataAsText;
					JSONNode coupon = JSONNode.Parse( txt ) as JSONNode;

					// On success the server reply replaces the stored instance and is saved under
					// the pop id, so the saved coupon matches the server's reply.
					_coupon.SetInstance(coupon);
					_coupon.SaveToPlayerPrefs(popNode.GetValueAsString("pop_id"));

					Popup.Alloc().Init(LanguageManager.Instance.Get("RedeemSuccess"), LanguageManager.Instance.Get("Close"), null);
				}
				// Runs after either outcome, so the spinner and the input field are hidden in both
				// cases.
				Spinner.HideStatic();
				//hide storeCodeInputField
				storeCodeInputField.gameObject.SetActive(false);
			}, eBISForceUpdateTimeIntervalType.EQUAL_TO_POP_CACHING_DURATION
		);
	}

}
