/// <summary>
/// Maps each kind of tracked app event (pages shown, buttons pressed, the app moving to foreground
/// or background, a received notification, a scan and a selfie) to a fixed reference string, most
/// of them in hyphenated GUID form. The nested Event enum names the events, and the static
/// GetReferenceId looks one up through a single switch. Callers pass an Event and get back its
/// string. Nothing is stored between calls and no method has to run before another. The only data
/// are the constant strings inside the switch.
/// </summary>
public class LogReference
{
	/// <summary>
	/// The constructor does nothing and the class has no instance fields, so an instance carries no
	/// state. GetReferenceId is static and is called on the type, so no object is needed to use it.
	/// </summary>
	public LogReference ()
	{

	}

	/// <summary>
	/// Members carry no explicit values, so the compiler numbers them from 0 in declaration order:
	/// PageMain is 0, PageMyPop is 1, and TakeSelfie, the 96th and last, is 95. Inserting or
	/// reordering members shifts those numbers, which matters to any code that stores or casts the
	/// integer. It does not change the strings returned, because GetReferenceId matches each member
	/// by name in source.
	/// </summary>
	public enum Event
	{
		PageMain,
		PageMyPop,
		PageInterested,
		PageShareSettingWhoHasAccess,
		PageShareSettingRequestAccess,
		PageMessageBoard,
		PageMessageDetail,
		PageCropPhoto,
		PagePopList,
		PageSelectPopType,
		PageSaySomething,
		PageShare,
		PageLogin,
		PageSetting,
		PageFriendList,
		/// <summary>
		/// Button members begin here at number 15; the page members before it are numbered 0 to 14.
		/// </summary>
		ButtonSkip,
		ButtonTakePhoto,
		ButtonFlashLight,
		ButtonMyPopShareSetting,
		ButtonMyPopDisable,
		ButtonShareSettingBack,
		ButtonWhoHasAccessSelectAll,
		ButtonRequestAccessSelectAll,
		ButtonWhoHasAccessRemove,
		ButtonWhoHasAccessAdd,
		ButtonRequestAccessReject,
		ButtonRequestAccessApprove,
		ButtonMessageBoardAddMessage,
		ButtonMessageBoardPlay,
		ButtonMessageBoardLike,
		ButtonMessageBack,
		ButtonMessageDetailPlay,
		ButtonMessageDetailLike,
		ButtonMessageDetailBack,
		ButtonCropPhotoCancel,
		ButtonCropPhotoCrop,
		ButtonPopListCancel,
		ButtonPopListAdd,
		ButtonSelectPopTypeCancel,
		ButtonSelectPopTypeSaySomething,
		ButtonSelectPopTypeMultimedia,
		ButtonSelectPopTypeSnapAndContact,
		ButtonSaySomethingCancel,
		ButtonSaySomethingRecord,
		ButtonSaySomethingPlay,
		ButtonSaySomethingDelete,
		ButtonSaySomethingNext,
		ButtonShareSubmit,
		ButtonLogin,
		ButtonSettingLogout,
		ButtonPaypal,
		ButtonTNC,
		ButtonContactUs,
		ButtonSelectLanguageENG,
		ButtonSelectLanguageCHT,
		/// <summary>
		/// AppToForeground (55), AppToBackground (56) and, further down, ReceiveNotification (64)
		/// sit among page and button members but name no screen or control. GetReferenceId gives
		/// all three the same string.
		/// </summary>
		AppToForeground,
		AppToBackground,
		ButtonSettingBack,
		ButtonMessageBoardDetailSubmit,
		ButtonMessageBoardDetailRemove,
		PageDiscoverPopsLatest,
		PageDiscoverPopsHottest,
		PageDiscoverPopsFeatured,
		ButtonDiscoverPopsSearch,
		ReceiveNotification,
		PageMessageCenter,
		ButtonSendMessage,
		/// <summary>
		/// PageCreateSnapAndShopPop through ButtonConsumeSnapAndShopSubscribe form one contiguous
		/// run, numbered 67 to 93.
		/// </summary>
		PageCreateSnapAndShopPop,
		PageConsumeSnapAndShop,
		PageSnapAndShopDetail,
		ButtonSelectPopTypeSnapAndShop,
		ButtonCreateSnapAndShopBack,
		ButtonCreateSnapAndShopLocation,
		ButtonCreateSnapAndShopNext,
		ButtonCreateSnapAndShopTag,
		ButtonCreateSnapAndShopShare,
		ButtonCreateSnapAndShopSubmit,
		ButtonSnapAndShopDetailBack,
		ButtonSnapAndShopDetailMore,
		ButtonSnapAndShopDetailFacebook,
		ButtonSnapAndShopDetailLocation,
		ButtonConsumeSnapAndShopBack,
		ButtonConsumeSnapAndShopMore,
		ButtonConsumeSnapAndShopFacebook,
		ButtonConsumeSnapAndShopLocation,
		ButtonConsumeSnapAndShopLike,
		ButtonConsumeSnapAndShopAddQuotedPrice,
		ButtonConsumeSnapAndShopPriceTab,
		ButtonConsumeSnapAndShopAboutTab,
		ButtonConsumeSnapAndShopSort,
		ButtonConsumeSnapAndShopSortByPrice,
		ButtonConsumeSnapAndShopSortByNearestPlace,
		ButtonConsumeSnapAndShopCell,
		ButtonConsumeSnapAndShopSubscribe,
		/// <summary>
		/// Scan and TakeSelfie close the enum as 94 and 95.
		/// </summary>
		Scan,
		TakeSelfie
	}

	/// <summary>
	/// Returns the reference string for e through a switch with one case per member, listed in an
	/// order that differs from the enum's; case order has no effect on the result. Every member
	/// declared in Event has a case. Null comes back only for a value outside the declared set,
	/// such as (Event)999, or for a member added to the enum without a matching case, so callers
	/// should be ready for null in those situations.
	/// </summary>
	static public string GetReferenceId (Event e)
	{
		switch (e) {
		case Event.PageMain:
			// Each case returns a string literal, so repeated calls for the same member give equal
			// strings. Because C# interns literals, they are also the same string instance.
			return "8d6a5c08-1b41-45b5-a2c7-8d2e1bfae156";
		case Event.PageMyPop:
			return "ed417f2b-30e8-4fee-9df2-9403d9ac4d22";
		case Event.PageInterested:
			return "2e08b1fd-a7bd-4cb9-8ff7-41999b32aa52";
		case Event.PageShareSettingWhoHasAccess:
			return "c60c7485-e87d-4252-a895-ca1c19ead3d4";
		case Event.PageShareSettingRequestAccess:
			return "7127655e-d426-441b-97ad-2d03ddc281fb";
		case Event.PageMessageBoard:
			return "d82dd686-7242-4b97-98ef-1cffe6b2bc02";
		case Event.PageMessageDetail:
			return "60485bcc-2ae5-424f-aeeb-c069382d417e";
		case Event.PageCropPhoto:
			return "0fd5830e-1184-4113-908e-9b3305f4d5b0";
		case Event.PagePopList:
			return "c3ac6140-2f0f-4681-82dc-b8c88e58f962";
		case Event.PageSelectPopType:
			return "c6458be8-f305-4d9c-8af5-067e92536123";
		case Event.PageSaySomething:
			return "ba4f85fb-eeb5-4641-a767-1e84963d5118";
		case Event.PageShare:
			return "f53faa39-5bd7-4524-99de-beeecd3be8a0";
		case Event.PageLogin:
			return "25e7075e-2973-43be-a41f-34d49b5e1ea7";
		case Event.PageSetting:
			return "904884ed-9c8b-4d35-9c84-4018db109bb1";
		// This case returns a short lowercase word instead of the hyphenated form every other case
		// uses. Code that runs the result through Guid.Parse would throw a FormatException for
		// PageFriendList while succeeding for the other members.
		case Event.PageFriendList:
			return "friend_list";
		case Event.ButtonSkip:
			return "0d33b6dd-95be-47d4-8372-525212d0f563";
		case Event.ButtonTakePhoto:
			return "e091ad5f-4286-4b40-8233-29a7965d37fd";
		case Event.ButtonFlashLight:
			return "cc9615b6-e673-4e52-bfab-f72f0c4e13e3";
		case Event.ButtonMyPopShareSetting:
			return "8b7b5819-54d5-4930-8a70-cbc2e080372a";
		case Event.ButtonMyPopDisable:
			return "68b268c0-ed80-4cc0-b71e-421e12b8b722";
		case Event.ButtonShareSettingBack:
			return "0ddee8d3-3588-4ff2-88ea-cefc2b2e6dbb";
		case Event.ButtonWhoHasAccessSelectAll:
			return "68af426c-fc22-4d25-82f5-96554a759d97";
		case Event.ButtonRequestAccessSelectAll:
			return "e5383fb6-98d9-470b-9d01-2c3bcbf4595e";
		case Event.ButtonWhoHasAccessRemove:
			return "d16e72ed-93bc-46e4-8f92-967be5eac2eb";
		case Event.ButtonWhoHasAccessAdd:
			return "c187f0a0-bb61-4adc-aa08-59a074c4358e";
		case Event.ButtonRequestAccessReject:
			return "5169b41f-0d07-408f-83cd-d7bec9c6d108";
		case Event.ButtonRequestAccessApprove:
			return "0eca28a0-b9df-4f8d-b20b-a624378c798e";
		case Event.ButtonMessageBoardAddMessage:
			return "9ecde5e8-f544-4a4a-8059-82a51721b636";
		case Event.ButtonMessageBoardPlay:
			return "66f9cbaa-fc7a-41a4-9209-9f895a15055b";
		case Event.ButtonMessageBoardLike:
			return "a9c611b3-60de-4082-ad95-7e0472fdafcb";
		case Event.ButtonMessageBack:
			return "a87653e6-141b-4958-8636-477e01a34620";
		case Event.ButtonMessageDetailPlay:
			return "e4eb2e98-4fa4-445c-9a27-156d08da27e3";
		case Event.ButtonMessageDetailLike:
			return "032f7cd5-0a80-4ddc-8b9e-c30718a4ba84";
		case Event.ButtonMessageDetailBack:
			return "c8010519-4f14-42ba-9f72-d0c9bda80360";
		case Event.ButtonCropPhotoCancel:
			return "2f6b8fd9-fc5a-407d-b773-734ce3317edc";
		case Event.ButtonCropPhotoCrop:
			return "7669637d-7a38-4c7a-b3ba-9303acffd261";
		case Event.ButtonPopListCancel:
			return "e4e7b8df-cb56-4da0-b69e-adf060c776ae";
		case Event.ButtonPopListAdd:
			return "f7d8af99-8ce1-42a3-8ced-cf4a8b4f5529";
		case Event.ButtonSelectPopTypeCancel:
			return "f35e3dd0-3e51-4856-8a88-2450b2bccce4";
		case Event.ButtonSelectPopTypeSaySomething:
			return "0bef13a6-75d6-4d1e-acdd-1b06dca3e51b";
		case Event.ButtonSelectPopTypeMultimedia:
			return "ed068fde-e064-427f-956c-eb6e7d1f34f6";
		case Event.ButtonSelectPopTypeSnapAndContact:
			return "9e40e415-154b-48ed-86ee-d68438ca54a2";
		case Event.ButtonSaySomethingCancel:
			return "7844ab12-6254-4958-958a-590e063cf3a9";
		case Event.ButtonSaySomethingRecord:
			return "a69fab5a-acb7-4e71-a0a6-1689f8dec725";
		case Event.ButtonSaySomethingPlay:
			return "1fca9240-7118-43b8-b759-a85565d37c66";
		case Event.ButtonSaySomethingDelete:
			return "a991333c-29e0-4fd9-9b13-0ecbe3d91d51";
		case Event.ButtonSaySomethingNext:
			return "4417bc9c-b088-44db-842e-474eb3fd67d9";
		case Event.ButtonShareSubmit:
			return "4cc1eda9-6883-452c-83ba-bcb775603cd2";
		case Event.ButtonLogin:
			return "568f4c3e-4673-49a2-9666-7939f0890fa6";
		case Event.ButtonSettingLogout:
			return "fdab0ef8-1454-4c61-9fd9-93534fd25dee";
		case Event.ButtonPaypal:
			return "100a6d54-afad-4616-b573-e2c858e06a09";
		case Event.ButtonTNC:
			return "93f9e7db-3b03-4da5-a4aa-313c4ea253c9";
		case Event.ButtonContactUs:
			return "e8ce1458-03e8-4db6-8373-eea5aed831d0";
		case Event.ButtonSelectLanguageENG:
			return "fe277fa4-913e-463e-8d6c-6b8975b81e42";
		case Event.ButtonSelectLanguageCHT:
			return "8dd2899c-7699-494c-a60c-a6f6b2d7f38c";
		// These three labels fall through to one return, so AppToForeground, AppToBackground and
		// ReceiveNotification all yield the same string. The string alone cannot tell them apart;
		// anything that needs the distinction has to keep the Event value itself.
		case Event.AppToForeground:
		case Event.AppToBackground:
		case Event.ReceiveNotification:
			return "be14e150-3bc0-46ef-a604-b466dbd73b7f";
		// Scan and TakeSelfie are last in the enum but are handled here, between the lifecycle
		// cases and ButtonSettingBack. Since a switch matches by label, their position makes no
		// difference.
		case Event.Scan:
			return "d6c42c05-552e-423e-a554-70f16cde56f2";
		case Event.TakeSelfie:
			return "66d3d354-f315-48e4-b23f-c395ebad7ea8";
		case Event.ButtonSettingBack:
			return "78a29283-1e27-4247-8fc2-628b03fd505d";
		case Event.ButtonMessageBoardDetailSubmit:
			return "62ee1429-ea27-405c-8767-413b4f4acb5a";
		case Event.ButtonMessageBoardDetailRemove:
			return "1c505624-56a2-4a46-b9c3-3c738a90a323";
		case Event.PageDiscoverPopsLatest:
			return "b4ac10ce-444c-4e0e-971f-4c7f35217367";
		case Event.PageDiscoverPopsHottest:
			return "a98876a6-9aed-482e-b61d-9e5186b6826b";
		case Event.PageDiscoverPopsFeatured:
			return "714b2970-5c3d-409f-af10-0f6a0581cb01";
		case Event.ButtonDiscoverPopsSearch:
			return "b55e4c80-28c0-4eae-9366-39c76edcee16";
		case Event.PageMessageCenter:
			return "862fa276-6bfc-4be7-b826-e58fa2594f2f";
		case Event.ButtonSendMessage:
			return "cc9ae8be-8cce-44f9-bd59-0748d3dfa99f";
		case Event.PageCreateSnapAndShopPop:
			return "0df23bfc-020a-49ac-87b1-d36f2cedbb8b";
		case Event.PageConsumeSnapAndShop:
			return "273fe5a4-3644-4480-b051-fa40442ba5ae";
		case Event.PageSnapAndShopDetail:
			return "c36b704e-7633-4381-9dab-ea17d365dfa6";
		// ButtonSelectPopTypeSnapAndShop is matched here with the Snap-and-Shop group, apart from
		// the other ButtonSelectPopType cases earlier in the switch, matching where it sits in the
		// enum.
		case Event.ButtonSelectPopTypeSnapAndShop:
			return "47205bf7-dd6e-4326-8e21-bb24cc042f06";
		case Event.ButtonCreateSnapAndShopBack:
			return "2bd8becb-55f6-4042-abc8-ae81df957e16";
		case Event.ButtonCreateSnapAndShopLocation:
			return "df2c9dad-4d5f-4958-80dd-c1d3629010db";
		case Event.ButtonCreateSnapAndShopNext:
			return "bf059413-0b32-46d9-9d0f-9df6eda853c8";
		case Event.ButtonCreateSnapAndShopTag:
			return "a8e5bb55-ca92-4f4e-ae94-5d2795aac7d9";
		case Event.ButtonCreateSnapAndShopShare:
			return "d8d399f5-053f-4612-a9e8-20bc8e0a69e8";
		case Event.ButtonCreateSnapAndShopSubmit:
			return "4049b6c2-c041-4730-bb86-ad7df7ce4cde";
		case Event.ButtonSnapAndShopDetailBack:
			return "dca6e31f-7218-4b9d-a633-a93e2381dcb6";
		case Event.ButtonSnapAndShopDetailMore:
			return "278ac3ce-38af-445a-a133-54b22528d36f";
		case Event.ButtonSnapAndShopDetailFacebook:
			return "cf423784-c6e4-4c91-bb74-33c80191a978";
		case Event.ButtonSnapAndShopDetailLocation:
			return "e0396e51-aa1f-4f98-81e5-f7155207bb83";
		case Event.ButtonConsumeSnapAndShopBack:
			return "6ebd6ae1-9186-463c-adbb-239a7cfb786a";
		case Event.ButtonConsumeSnapAndShopMore:
			return "7c699e51-0baa-4a11-912d-0be9a1343206";
		case Event.ButtonConsumeSnapAndShopFacebook:
			return "4143a9d8-09b8-4f11-a680-66fc8a7cfcf5";
		case Event.ButtonConsumeSnapAndShopLocation:
			return "5c51a36a-9fa1-4043-9a72-5021586dc49d";
		case Event.ButtonConsumeSnapAndShopLike:
			return "14ea1dce-2b6a-42f4-b478-45ef29ff5774";
		case Event.ButtonConsumeSnapAndShopAddQuotedPrice:
			return "275b82b2-3b22-4b79-b6a5-0cdc93fcbeaa";
		case Event.ButtonConsumeSnapAndShopPriceTab:
			return "dbdbb62f-d627-4f39-b3ba-a10b66b08034";
		case Event.ButtonConsumeSnapAndShopAboutTab:
			return "f4643016-98cb-4fec-af98-eb03015f71c0";
		case Event.ButtonConsumeSnapAndShopSort:
			return "796d0277-4dfc-4892-851a-12b27d7f511a";
		case Event.ButtonConsumeSnapAndShopSortByPrice:
			return "5b9ed926-9b79-4a3b-981c-5991d5ebf4a0";
		case Event.ButtonConsumeSnapAndShopSortByNearestPlace:
			return "cc7c5704-02f2-48a4-af31-db44e96dd82f";
		case Event.ButtonConsumeSnapAndShopCell:
			return "c3135dfc-f65b-46dd-9063-1f979dd1dae1";
		case Event.ButtonConsumeSnapAndShopSubscribe:
			return "1cc9aff7-ad56-4aab-94f3-a73539a06a32";
		
		// Reached only by an Event value with no case above. It returns null rather than throwing,
		// so an undeclared value reaches the caller without any error being raised here.
		default:
			return null;
		}
	}
}
