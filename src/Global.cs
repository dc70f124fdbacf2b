/*
 * Holds the app's shared constants: server endpoints and query fragments, JSON field names,
 * PlayerPrefs keys, vocabulary ids and resource paths. It also holds static helpers that use them.
 * The JSON helpers walk SimpleJSON nodes from a pop down to its image, owner or action file and
 * return a URL or size, and several chain, such as GetPopImageUrl through GetPopImage to
 * GetImageUrl. The texture helpers run ScaleDown into ScaleToThumbnail into ScaleTexture, and
 * SaveTextureToFile encodes before handing bytes to SaveBytesToFile. State is shared only through
 * PlayerPrefs: the stored username drives IsAccessible and GetHistoriesOnPopsUri, and the
 * big-screen flag and serial detail are persisted by the two properties at the end.
 */
using UnityEngine;
using System;
using System.Linq;
using SimpleJSON;
using System.IO;
using BestHTTP;

/// \addtogroup SMD Source Code
/// @{ 
public static class Global
{
	public const string PLAYER_PREFS_BIRTHDAY_KEY = "birthday_";
    public const string CURRENCY_PREFIX = "HKD $";
    /// <summary>
    /// The pattern keeps at most two decimal places and drops trailing zeros, so 12.5 formats as
    /// "12.5" and 3.0 as "3". CURRENCY_PREFIX is a separate string that is not part of this
    /// pattern.
    /// </summary>
    public const string SNAP_AND_SHOP_PRICE_FORMAT = "{0:0.##}";
    public const bool SHOULD_DOWNLOAD_APP_MESSAGE = true;

	/// <summary>
	/// A MIME part header: each header line ends in CRLF, and the final empty CRLF line closes the
	/// header block, so base64 PNG data must follow directly after this prefix with nothing in
	/// between.
	/// </summary>
	public const string POST_PNG_IMAGE_FILE_URL_PREFIX = "Content-Type:image/png\r\nContent-Disposition:attachment;filename=image.png\r\nContent-Transfer-Encoding: base64\r\n\r\n";
	/// <summary>
	/// These relative paths start with a slash, so they append directly onto a directory path that
	/// has no trailing separator.
	/// </summary>
	public const string PERSISTENT_DATA_AUDIO_BOOK_PATH = "/audio_books";
	public const string PERSISTENT_DATA_AR_PATH = "/ar";
    public const string PERSISTENT_DATA_CORNER_IMAGE_MARKER_PATH = "/corner_image_markers";
    public const string PERSISTENT_DATA_SELFIE_IMAGE_MARKER_PATH = "/selfie_image_markers";
    public const string PERSISTENT_DATA_FRAME_PATH = "/frame";


	/// <summary>
	/// Float bounds for an audio clip's length, 1 and 30. Being floats, they compare with float
	/// lengths without a cast.
	/// </summary>
	public const float MIN_AUDIO_CLIP_LENGTH = 1;
	public const float MAX_AUDIO_CLIP_LENGTH = 30.0f;

    /// <summary>
    /// The explicit numbers matter. IsAccessible casts APPROVED (1) and GRANTED (3) to int and
    /// compares them with the integer "state" of each access control entry, so renumbering these
    /// members changes which entries grant access.
    /// </summary>
    public enum ACCESS_CONTROL_ENTRY_STATE
    {
        REQUESTED = 0,
        APPROVED = 1,
        REJECTED = 2,
        GRANTED = 3,
        REVOKED = 4
    }

    /// <summary>
    /// These small ints are separate from the string ids in the VOCAB_ID_ACTION_TYPE_* group
    /// further down, and nothing in this class converts between the two.
    /// </summary>
    public enum ACTION_TYPE
    {
        CREATE = 0,
        LIKE = 1,
        VIEW = 2,
        INTERESTED = 3
    }

    /// <summary>
    /// GetVocabId takes Main.POP_TYPE, not this enum, so adding or renumbering members here does
    /// not change which vocabulary id it returns.
    /// </summary>
    public enum POP_TYPE
    {
        none = 0,
        poster = 1,
        business_card = 2,
        message_board = 3,
        rich_image = 4
    }

    public enum UserType
    {
        Personal = 0,
        Business = 1,
        Anonymous = 2
    }

	// MessageBoard JSON
	public const string MESSAGE_JSON_ATTRIBUTES_FIELD_USER_DISPLAY_NAME = "user_display_name";
	public const string MESSAGE_JSON_ATTRIBUTES_FIELD_PROFILE_IMAGE_URL = "profile_image_url";
	public const string MESSAGE_JSON_ATTRIBUTES_FIELD_USER_TYPE = "user_type";
	public const string MESSAGE_JSON_ATTRIBUTES_FIELD_POP_TYPE = "pop_type";
	public const string MESSAGE_JSON_ATTRIBUTES_FIELD_POP_IMAGE_URL = "pop_image_url";


	// AudioBookDetail JSON
	public const string AUDIO_BOOK_DETAIL_JSON_ATTRIBUTES_FIELD_TITLE = "title";
	public const string AUDIO_BOOK_DETAIL_JSON_ATTRIBUTES_FIELD_MESSAGE = "message";
	public const string AUDIO_BOOK_DETAIL_JSON_ATTRIBUTES_MAX_AUDIO_CACHE = "max_audio_cache";
	public const string AUDIO_BOOK_DETAIL_JSON_ATTRIBUTES_FIELD_TOTAL_FILE_SIZE = "total_file_size";

	public const string AUDIO_BOOK_PAGE_JSON_ATTRIBUTES_FIELD_PAGE_NUMBER = "page_number";
	public const string AUDIO_BOOK_PAGE_JSON_ATTRIBUTES_FIELD_ADDITIONAL_TEXT = "additional_text";
	public const string AUDIO_BOOK_PAGE_JSON_ATTRIBUTES_FIELD_IMAGE_ID = "image_id";

	// For AR Json
	public const string AR_CONTENT_FILE_TYPE_ASSET = "assetbundle";
	public const string AR_CONTENT_FILE_TYPE_AUDIO = "audio";
	public const string AR_CONTENT_FILE_TYPE_VIDEO = "video";

	// Resource
	public const string RESOURCE_IMAGE_BASE_PATH = "Graphics/cny/@3x/";
	/// <summary>
	/// Each path repeats the literal text of RESOURCE_IMAGE_BASE_PATH instead of concatenating it,
	/// so moving the image folder means editing every entry below as well as the base.
	/// </summary>
	public const string RESOURCE_PATH_DEFAULT_PROFILE_PIC = "Graphics/cny/@3x/default_profile_pic";
	public const string RESOURCE_PATH_DEFAULT_POP_PIC = "Graphics/cny/@3x/default_pop_pic";
	public const string RESOURCE_PATH_INTERESTED_OFF = "Graphics/cny/@3x/btn-interested1";
	public const string RESOURCE_PATH_INTERESTED_ON = "Graphics/cny/@3x/btn-interested2";
	public const string RESOURCE_PATH_LANGUAGE_ON = "Graphics/cny/@3x/button_lang_on";
	public const string RESOURCE_PATH_LANGUAGE_OFF = "Graphics/cny/@3x/button_lang_off";
	public const string RESOURCE_PATH_LIKE_OFF = "Graphics/cny/@3x/btn-like";
	public const string RESOURCE_PATH_LIKE_ON = "Graphics/cny/@3x/btn-liked-author";
	public const string RESOURCE_PATH_LIKE_GREY_OFF = "Graphics/cny/@3x/btn-like-grey0";
	public const string RESOURCE_PATH_LIKE_GREY_ON = "Graphics/cny/@3x/btn-like-grey1";
	public const string RESOURCE_PATH_BUTTON_CHECKED = "Graphics/cny/@3x/btn-checked";
	public const string RESOURCE_PATH_BUTTON_UNCHECKED = "Graphics/cny/@3x/btn-check";

	// pop
	public const string ERROR_MESSAGE_CANNOT_AUTHENTICATE_USER = "Cannot authenticate user.";
	public const string ERROR_MESSAGE_INVALID_REFRESH_TOKEN = "Invalid refresh token.";

    /// <summary>
    /// A complete "$expand=" parameter without a leading "?" or "&amp;". Paths are comma-separated,
    /// and each slash steps one relation deeper: owner/profile_image/file expands the owner, then
    /// its profile image, then that image's file, which is the chain GetProfileImageUrlWithUser
    /// reads.
    /// </summary>
    public const string EXPAND_PATH_POP_ACTIONS = "$expand=pop_pop_actions,owner/profile_image/file,pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/pop_action_contents/ar_file_content";

	// Uri
	public const string ADD_IMAGE_URI = "https://api.popservice.example/platform/peeppop/1.0/images";
    /// <summary>
    /// Starts with "?" so it can be appended to a bare path. Its expand list brings in the nodes
    /// the helpers below walk: pop_images/image/file for GetImageUrl, owner/profile_image/file for
    /// profile URLs, and access_control_entries plus the restricted flag for IsAccessible.
    /// </summary>
    public const string SEARCH_POP_QUERY = "?enabled=true&$expand=pop_images/image/file,pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,author/profile_image/file,owner/profile_image/file,access_control_entries,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content";
    public const string SEARCH_POP_URI = "https://api.popservice.example/platform/peeppop/1.0/pops/search_from_image" + SEARCH_POP_QUERY;
	/// <summary>
	/// SearchPopWithImageId rewrites this string with an exact-text Replace of its leading part. If
	/// this path or the start of SEARCH_POP_QUERY changes, the Replace matches nothing and the
	/// search endpoint is used unchanged, with no error.
	/// </summary>
	public const string NEW_SEARCH_POP_URI = "https://api.popservice.example/platform/peeppop/1.0/pops/search" + SEARCH_POP_QUERY;
    /// <summary>
    /// "{0}" takes a pop id through string.Format. Any literal brace added to this or the other
    /// *_FORMAT strings would have to be doubled, or Format throws.
    /// </summary>
    public const string RETRIEVE_A_POP_URI_FORMAT = "https://api.popservice.example/platform/peeppop/1.0/pops/{0}?$expand=owner/profile_image/file,pop_images/image/file";

	public const string CREATE_POP_URI = "https://api.popservice.example/platform/peeppop/1.0/pops";
    public const string GET_POPS_FOR_SELECTING_MESSAGE_RECIPIENTS_URI = "https://api.popservice.example/platform/peeppop/1.0/pops?$expand=pop_images/image/file";

    public const string IMAGELESS_POP_URI                   = "https://api.popservice.example/platform/peeppop/1.0/imageless_pops";

	public const string POP_ACTIONS_URI = "https://api.popservice.example/platform/peeppop/1.0/pop_actions";
	public const string FILES_URI = "https://api.popservice.example/platform/peeppop/1.0/files";
	public const string MESSAGES_URI = "https://api.popservice.example/platform/peeppop/1.0/messages";
    public const string MESSAGES_URI_SHORT = "https://api.popservice.example/platform/messages";
    public const string ACCESS_CONTROL_ENTRIES_URI = "https://api.popservice.example/platform/access_control_entries";
    public const string URI_POP_PRODUCTS = "https://api.popservice.example/platform/peeppop/1.0/pops/products";
    public const string URI_POP_EXTEND = "https://api.popservice.example/platform/peeppop/1.0/pops/{0}/extend";
    public const string URI_PURCHASES_CONSUME = "https://api.popservice.example/platform/purchases/consume";

	public const string CORNER_IMAGE_MARKER_URI = "https://api.popservice.example/platform/peeppop/1.0/archives";
    public const string SELFIE_IMAGE_MARKER_URI = "https://api.popservice.example/platform/peeppop/1.0/scan_mode_datasets";
    public const string SELFIE_IMAGE_MARKER_URI_ANDROID = "https://api.popservice.example/platform/peeppop/1.0/scan_mode_datasets_android";

	public const string CREATE_POP_ACTION_URI = "https://api.popservice.example/platform/peeppop/1.0/pop_actions";

    public const string UPGRADE_ANONYMOUS_USER_URI_FORMAT = "https://api.popservice.example/platform/users/{0}/upgrade_anonymous_user";
    public const string ISSUE_COUPON_FORMAT = "https://api.popservice.example/platform/peeppop/1.0/coupon_templates/{0}/issue";
    public const string REDEEM_COUPON_FORMAT = "https://api.popservice.example/platform/peeppop/1.0/coupon_instances/{0}/redeem";
    public const string COUPON_INSTANCES_URI = "https://api.popservice.example/platform/peeppop/1.0/coupon_instances";

	public const string PATH_FEEL_INTERESTED = "feel_interested";
    public const string PATH_LIKE = "like";
    public const string PATH_REQUEST_ACCESS = "request_access";

    public const string EXPAND_PATH_POP_ACTION_FILES = "pop_pop_actions/pop_action/pop_action_files/file/preview_image/file";
    public const string EXPAND_PATH_POP_ACTION_OWNER = "pop_pop_actions/pop_action/owner/profile_image/file";
    public const string EXPAND_PATH_POP_ACTION_CONTENT = "pop_pop_actions/pop_action/pop_action_contents/ar_file_content";
    public const string EXPAND_PATH_POP_OWNER = "owner/profile_image/file";
    public const string EXPAND_PATH_POP_AUTHOR = "author/profile_image/file";
    public const string EXPAND_PATH_POP_IMAGES = "pop_images/image/file";
    public const string EXPAND_PATH_ACCESS_CONTROL_ENTRIES = "access_control_entries";
    /// <summary>
    /// Bare prefixes to which the caller appends a value, so QUERY_TOP + 20 gives "$top=20" and
    /// QUERY_SKIP + 40 gives "$skip=40". Joining them with "?" or "&amp;" is left to the caller.
    /// </summary>
    public const string QUERY_EXPAND = "$expand=";
    public const string QUERY_TOP = "$top=";
    public const string QUERY_SKIP = "$skip=";
    public const string QUERY_ORDER_BY = "$orderby=";

    /// <summary>
    /// Begins with "?" and is concatenated into GET_POP_URI at compile time. Since both are const,
    /// the result is one literal, and editing this expand list changes GET_POP_URI too.
    /// </summary>
    public const string GET_POP_EXPAND = "?$expand=pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/owner/profile_image/file,owner/profile_image/file,pop_images/image/file,pop_attributes,pop_pop_actions/pop_action/pop_action_contents/ar_file_content";
    public const string GET_POP_ACTION_EXPAND = "?$expand=pop_pop_actions/pop_action/pop_action_files/file/preview_image/file,pop_pop_actions/pop_action/owner/profile_image/file";
    public const string GET_COUPON_POP_URI_FORMAT = "https://api.popservice.example/platform/peeppop/1.0/pops/{0}?$expand=pop_pop_actions/pop_action";

    public const string GET_POP_URI = "https://api.popservice.example/platform/peeppop/1.0/pops" + GET_POP_EXPAND;
    public const string POP_OVERVIEW_URI = "https://api.popservice.example/platform/peeppop/1.0/pop_overview";
    /// <summary>
    /// This URI already carries a query string, so any further parameter must be joined with
    /// "&amp;", not "?".
    /// </summary>
    public const string PREDEFINED_TAGS_URI = "https://api.popservice.example/platform/vocabularies?term/label=predefined_tag&$select=text_value";

    public const string HISTORIES_URI = "https://api.popservice.example/platform/histories";

    /// <summary>
    /// Unlike the other base URIs, this one ends with a slash, so anything appended to it must not
    /// begin with one.
    /// </summary>
    public const string FRIEND_REQUEST_URI = "https://api.popservice.example/platform/peeppop/1.0/friend_requests/";
    public const string ACCEPT_FRIEND_REQUEST = "accept";
    public const string REJECT_FRIEND_REQUEST = "reject";
    public const string GET_FRIENDS_URI = "https://api.popservice.example/platform/peeppop/1.0/friends?$expand=profile_image/file";
    public const string ANNOTATE_URI = "https://api.popservice.example/platform/peeppop/1.0/images/annotate";
    public const string USERS_URI = "https://api.popservice.example/platform/users";

    public const string IMAGES_URI = "https://api.popservice.example/platform/peeppop/1.0/images";

    /// <summary>
    /// IsAccessible reads the "state" and "user" keys of every access control entry; the other two
    /// keys are not used by the code in this class.
    /// </summary>
    public const string KEY_ACCESS_CONTROL_ENTRIES_RESOURCE = "resource";
    public const string KEY_ACCESS_CONTROL_ENTRIES_PRIMARY_REFERENCE_ID = "primary_reference_id";
    public const string KEY_ACCESS_CONTROL_ENTRIES_USER = "user";
    public const string KEY_ACCESS_CONTROL_ENTRIES_STATE = "state";

	public const string POP_FIELD_AUTHOR = "author";
	public const string POP_FIELD_OWNER = "owner";
	public const string POP_FIELD_POP_IMAGES = "pop_images";
	public const string POP_FIELD_SCORE = "score";
	public const string POP_FIELD_POP_ID = "pop_id";
	public const string POP_FIELD_POP_TYPE = "pop_type";
	public const string POP_FIELD_POP_POP_ACTIONS = "pop_pop_actions";
	public const string POP_FIELD_EXPIRE_DATE = "expire_date";
	public const string POP_FIELD_VIEW_COUNT = "view_count";
	public const string POP_FIELD_LIKE_COUNT = "like_count";
    public const string POP_FIELD_PERMITTED = "permitted";
	public const string POP_FIELD_RESTRICTED = "restricted";
	public const string POP_FIELD_EXPLICITLY_SHARED = "explicitly_shared";
	public const string POP_FIELD_TAGS = "tags";
    public const string POP_FIELD_POP_ATTRIBUTES = "pop_attributes";

	public const string POP_IMAGE_FIELD_IMAGE = "image";

	public const string IMAGE_FIELD_IMAGE_ID = "image_id";
	public const string IMAGE_FIELD_OWNER = "owner";
	public const string IMAGE_FIELD_SEARCHABLE = "searchable";
	public const string IMAGE_FIELD_FILE = "file";
	public const string IMAGE_FIELD_UNIQUE = "unique";
	public const string IMAGE_FIELD_UNIQUE_THRESHOLD = "unique_threshold";
	public const string IMAGE_FIELD_EXTRACTED_FEATURES = "extracted_features";
	/// <summary>
	/// GetPopImageThumbnailUrl reads thumbnail_url straight off the image node, while the full
	/// image URL sits one level deeper under file/file_url.
	/// </summary>
	public const string IMAGE_FIELD_THUMBNAIL_URL = "thumbnail_url";

	public const string FILE_FIELD_FILE_URL = "file_url";
	public const string FILE_NAME_FIELD = "file_name";
	public const string FILE_FIELD_PREVIEW_IMAGE = "preview_image";

	public const string HISTORY_FIELD_PRIMARY_REFERENCE_ID = "primary_reference_id";
	public const string HISTORY_FIELD_ACTION_TYPE = "action_type";
	public const string HISTORY_FIELD_USER = "user";
	public const string HISTORY_FIELD_RESOURCE = "resource";

	public const string USER_FIELD_USER = "user";
	public const string USER_FIELD_USERNAME = "username";
	public const string USER_FIELD_DISPLAY_NAME = "display_name";
	public const string USER_FIELD_TYPE = "type";
	public const string USER_FIELD_PROFILE_IMAGE = "profile_image";

	public const string MESSAGE_FIELD_JSON_ATTRIBUTES = "json_attributes";
	public const string MESSAGE_FIELD_CONTENT = "content";
	public const string MESSAGE_FIELD_TITLE = "title";
	public const string MESSAGE_FIELD_APPLICATION = "application";
	public const string MESSAGE_FIELD_ACTION_TYPE = "action_type";
    public const string MESSAGE_FIELD_PARENT_RESOURCE = "parent_resource";
	public const string MESSAGE_FIELD_PARENT_PRIMARY_REFERENCE_ID = "parent_primary_reference_id";
    public const string MESSAGE_FIELD_PARENT_PRIMARY_REFERENCE_IDS = "parent_primary_reference_ids";
	public const string MESSAGE_FIELD_CHILD_RESOURCE = "child_resource";
	public const string MESSAGE_FIELD_CHILD_PRIMARY_REFERENCE_ID = "child_primary_reference_id";

	public const string POP_ACTION_FIELD_POP_ACTION_TYPE = "pop_action_type";
    public const string POP_ACTION_FIELD_POP_ACTION_CONTENT = "pop_action_contents";
	public const string POP_ACTION_FIELD_AR_FILE_CONTENT = "ar_file_content";
	public const string POP_ACTION_FIELD_JSON_ATTRIBUTES = "json_attributes";
	public const string POP_ACTION_FIELD_OWNER = "owner";
	public const string POP_ACTION_FIELD_POP_ACTION_FILES = "pop_action_files";
	public const string POP_ACTION_FIELD_POP_POP_ACTIONS = "pop_pop_actions";
	public const string POP_ACTION_FIELD_POP_ACTION_ID = "pop_action_id";
	public const string POP_ACTION_FIELD_VIEW_COUNT = "view_count";
	public const string POP_ACTION_FIELD_LIKE_COUNT = "like_count";
	public const string POP_ACTION_FIELD_RESTRICTED = "restricted";
    public const string POP_ACTION_FIELD_ACCESS_CONTROL_ENTRIES = "access_control_entries";

    public const string POP_ATTRIBUTES_FIELD_NAME = "name";
    public const string POP_ATTRIBUTES_FIELD_VALUE = "value";

    public const string POP_POP_ACTION_FIELD_POP = "pop";
    public const string POP_POP_ACTION_FIELD_POP_ACTION = "pop_action";

    public const string POP_ACTION_FILE_FIELD_FILE = "file";

    public const string FIELD_PRODUCT_VARIANT = "product_variant";
    public const string FIELD_METHOD = "method";
    public const string FIELD_TYPE = "type";
    public const string FIELD_RECEIPT_DATA = "receipt_data";
    public const string FIELD_PAYMENT_PROCESSOR = "payment_processor";
    public const string FIELD_PAYMENT_PROCESSOR_ITEM_ID = "payment_processor_item_id";
    public const string FIELD_PACKAGE_ID = "package_id";

	/// <summary>
	/// The GET and DELETE forms put "{0}" into a query value, and string.Format inserts the
	/// argument as is, so it must already be in a form that can go in a URL.
	/// </summary>
	public const string POST_AR_FILE_CONTENTES = "https://api.popservice.example/platform/user_favoured_ar_file_contents";
	public const string GET_AR_FILE_CONTENTES = "https://api.popservice.example/platform/user_favoured_ar_file_contents?user={0}";
	public const string DELETE_AR_FILE_CONTENTES = "https://api.popservice.example/platform/user_favoured_ar_file_contents?user_favoured_ar_file_content_id={0}";

    // Text id
    public const string LOGIN_FACEBOOK_TEXT_ID = "LoginFacebook";
    public const string LOGOUT_FACEBOOK_TEXT_ID = "LogoutFacebook";
    public const string LOADING_TEXT_ID = "Loading";
    public const string OFFLINE_MESSAGE_TEXT_ID = "OfflineMessage";
    public const string CLOSE_TEXT_ID = "Close";
    public const string NO_TITLE_TEXT_ID = "NoTitle";
    public const string MESSAGE_SENT_TEXT_ID = "MessageSent";
	public const string TITLE_EMPTY_TEXT_ID = "TitleEmpty";
	public const string SHORT_MESSAGE_EMPTY_TEXT_ID = "ShortMessageEmpty";

    // settings
    public const bool IS_TEST_UI = false;
    /// <summary>
    /// Being const, these flags are fixed at compile time: branches on them are decided when
    /// building, so changing one needs a rebuild, not a settings change.
    /// </summary>
    public const bool DEBUG_BUILD = false;

    /// <summary>
    /// BASE_URL followed by API spells out exactly the same string as HostPath, so the base parts
    /// and HostPath must be edited together to stay consistent.
    /// </summary>
    public const string BASE_URL = "https://api.popservice.example/platform/";
    public const string DOMAIN_URL = "https://api.popservice.example/";
    public const string HostPath = "https://api.popservice.example/platform/peeppop/1.0/";
    public const string PING_URL = "https://api.popservice.example/platform/ping";

    public const string API = "peeppop/1.0/";
    public const string CONTENTS_PATH = "contents/files/";
    public const string PACKAGE_ID = "com.cynero.talmeren";

    // GUIDs for different types of objects
    public const string APPLICATION_ID = "YOUR_APPLICATION_ID";

	/// <summary>
	/// Opaque identifiers whose exact text is all that matters; they are compared or sent as plain
	/// strings. GetVocabId maps seven Main.POP_TYPE values onto ids from this group.
	/// </summary>
	public const string VOCAB_ID_APPLICATION_TALMEREN                                = "3c632d7a-9a4a-4404-a97e-8eee178fba0b";

	public const string VOCAB_ID_MESSAGE_BOARD                                      = "564ea780-3848-409a-bf05-f36ea19f1508";
	public const string VOCAB_ID_POSTER                                             = "8bef253e-903c-4ae9-a39b-7a50fc2b2bc3";
	public const string VOCAB_ID_BUSINESS_CARD                                      = "9e2d257f-f48d-4486-aa6b-630939d4f75b";
	public const string VOCAB_ID_AUGMENTED_REALITY                                  = "399fdc1c-db90-4e87-8a24-fc38fbe467cf";
	public const string VOCAB_ID_RICH_IMAGE                                         = "a9ed2b64-b4ef-46eb-99bb-d0e6477bb1e4";
    public const string VOCAB_ID_IMAGELESS                                          = "de52510d-b619-491e-a0bf-b28cda6d43da";
	public const string VOCAB_ID_AUDIO_BOOK                                         = "4174ccc1-4671-408b-abf2-98bfb9c86a5b";
    public const string VOCAB_ID_LUCKY_DRAW                                         = "99d1a1a4-cd5e-4734-9b1b-7f3cfec4c6ec";
    public const string VOCAB_ID_ARCHIVE_POP                                        = "405c2e5d-2d03-45b8-9b5b-c3801d3736c4";

	public const string VOCAB_ID_GALLERY                                            = "f37a38eb-e6bf-4cf1-a70b-7e70a83a2fa0";
	public const string VOCAB_ID_SNAP_AND_SHOP                                      = "15a80451-3928-11e6-8165-0667d94a2695";
	public const string VOCAB_ID_AR_VIDEO                                      		= "72998327-ebff-4893-9975-07d19711d66c";
	public const string VOCAB_ID_SELFIE                                             = "64ad11dd-71f5-492e-8381-5d2f5460d580";
	public const string VOCAB_ID_AR_POP_COLLECTION                                  = "9a875a09-b4be-47e2-880c-21db80373bfa";
	public const string VOCAB_ID_COUPON                                  			= "2dc5e60a-12cc-4209-9513-1e603ddbc2cd";
	
	/// <summary>
	/// The AR bundle entries come in separate iOS, Android and big-screen variants, each with an id
	/// of its own, so code that picks one must also pick the matching variant.
	/// </summary>
	public const string VOCAB_ID_POP_ACTION_MESSAGE_BOARD_MESSAGES                  = "d16d8dcc-360a-4ae1-bf5d-44b1842b13db";
	public const string VOCAB_ID_POP_ACTION_VIDEO                                   = "75f4e795-8859-48a7-b85d-8b99ce6afa83";
	public const string VOCAB_ID_POP_ACTION_IMAGE                                   = "edebdf9a-c94e-4139-8b66-f01473aeafa0";
    public const string VOCAB_ID_POP_ACTION_TEXT                                    = "5b05d11f-a3b5-47dc-b4e8-45bb9187c30c";
	public const string VOCAB_ID_POP_ACTION_BUY_BUTTON                              = "1772757a-dd99-481f-ae77-687643529923";
	public const string VOCAB_ID_POP_ACTION_BUSINESS_CARD                           = "dbcfe430-4d00-4501-a491-058771a6d120";
	public const string VOCAB_ID_POP_ACTION_DETAIL 									= "8fabfbdb-87f1-4071-a86e-6b9a58f26657";
	public const string VOCAB_ID_POP_ACTION_AUDIO_BOOK_PAGE                         = "d8a78e87-b9ff-465f-9b31-fd0cdc24a56d";
	public const string VOCAB_ID_POP_ACTION_AR_BUNDLE                               = "8791a701-3498-4661-bbb2-f14fbf8acd3a";
	public const string VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5                        = "fdccdb1a-58d0-4bfc-9e2e-9a65d90cc650";
	public const string VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_IOS                = "db41b3a4-0116-45fc-ba95-3d261ba60330";
    public const string VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_ANDROID            = "74682287-bf29-4890-86ba-1b3c3ea73a5c";
    public const string VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_4_IOS                 	= "614cd12c-ef84-489b-beaa-2c73f14a7706";
    public const string VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_4_ANDROID            	= "cf9217c7-8220-4eb3-9714-f874672c3b7d";
	public const string VOCAB_ID_POP_ACTION_MULTIPLE_CHOICE 						= "c9b42a88-7ddb-4146-99b4-b40209a072a0";
	public const string VOCAB_ID_POP_ACTION_WHEEL_OF_FORTUNE 						= "e5582a49-e69a-44cb-b912-f4c2e8cac375";


	public const string VOCAB_ID_POP_ACTION_DETAIL_BIGSCREEN 						= "fc4aa187-a664-4769-b38d-551a6b791af5";
	public const string VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_IOS_BIGSCREEN		= "62745974-fdde-472e-b35b-39d2901dc1c0";
	public const string VOCAB_ID_POP_ACTION_AR_BUNDLE_UNITY5_3_5_ANDROID_BIGSCREEN	= "2b0bc302-6f48-4661-a790-674d0b6b5f90";
    

    // action type
    public const string VOCAB_ID_ACTION_TYPE_CREATE		                            = "527e735d-c25c-47a1-a564-e89ca0502aff";   // predefined attribute name in vocabulary
    public const string VOCAB_ID_ACTION_TYPE_LIKE		                            = "1d55aca4-5388-4bce-ac66-c82834874304";   // predefined attribute name in vocabulary
    public const string VOCAB_ID_ACTION_TYPE_VIEW		                            = "16a43d76-5cd4-4776-b723-42ff76978e11";   // predefined attribute name in vocabulary
	public const string VOCAB_ID_ACTION_TYPE_INTERESTED                             = "359965e7-cd7e-4df2-bf9f-529412669d7f";   // predefined attribute name in vocabulary
	public const string VOCAB_ID_ACTION_TYPE_REQUEST_ACCESS                         = "40d1e349-7f55-4581-813f-884161a0a701";   // predefined attribute name in vocabulary
	/// <summary>
	/// Unlike the five entries above, the remaining action type ids carry no trailing note.
	/// </summary>
	public const string VOCAB_ID_ACTION_TYPE_ANNOUNCE_NEW_POPS                      = "a7e5c83c-1d27-4a05-aaaa-b7a3a1a79b98";
    public const string VOCAB_ID_ACTION_TYPE_FRIEND_REQUEST                         = "64e353e5-5ccb-477c-bd36-0286ec13d391";
    public const string VOCAB_ID_ACTION_TYPE_FRIEND_REQUEST_MESSAGE                 = "33f1ec51-dce8-4113-b7ae-d64cc7bf1ef9";
    public const string VOCAB_ID_ACTION_TYPE_MESSAGE_TO_ALL_POP_VIEWERS             = "016cbbfb-7db0-4ec6-9d4f-68d7f6d2c726";
    public const string VOCAB_ID_ACTION_TYPE_APPROVE_FRIEND_REQUEST                 = "bf342ad9-1aad-43bc-8b6a-f401c4c38f10";
    public const string VOCAB_ID_ACTION_TYPE_REJECT_FRIEND_REQUEST                  = "825cb7e8-0de9-4769-8a99-8bff98e20084";

	public const string VOCAB_ID_ACTION_TYPE_SUBSCRIBE_PRICE_UPDATE                 = "50eccca8-9cc6-47e6-a84f-b8c5b0a5195b";

	// resource type
	public const string VOCAB_ID_RESOURCE_POPS		                                = "e324020a-232b-4b5a-b70e-5c96d71addef";   // predefined attribute name in vocabulary
	public const string VOCAB_ID_RESOURCE_POP_ACTIONS		                        = "7dba56c5-cafa-4908-b881-e5f67050bc5c";   // predefined attribute name in vocabulary

	/// <summary>
	/// These two hold exactly the same strings as VOCAB_ID_RESOURCE_POPS and
	/// VOCAB_ID_RESOURCE_POP_ACTIONS. GetHistoriesOnPopsUri uses the VOCAB_ID form, so changing one
	/// pair without the other splits them.
	/// </summary>
	public const string RESOURCE_ID_POPS                                            = "e324020a-232b-4b5a-b70e-5c96d71addef";
	public const string RESOURCE_ID_POP_ACTIONS                                     = "7dba56c5-cafa-4908-b881-e5f67050bc5c";
    public const string RESOURCE_ID_LOG_SCHEMAS                                     = "3d19f4f4-06b1-42f5-8dea-0db8fa5be12e";

	public const string RESOURCE_NAME_POPS                                          = "pops";
	public const string RESOURCE_NAME_POP_ACTIONS                                   = "pop_actions";

    // Message
    public const string MESSAGE_NO_VIEWING_HISTORY = "Oops, you have not viewed any pops yet.";

    // Cached files path
    public const string PROFILE_IMAGES_FOLDER = "/images/profile_images/";
    /// <summary>
    /// Folder paths begin and end with a slash, so a file name can be appended directly.
    /// SaveBytesToFile adds its own "/" before the folder as well.
    /// </summary>
    public const string POP_IMAGES_FOLDER = "/images/pop_images/";
    public const string POP_IMAGES_NEW_STYLE_FOLDER = "/images/pop_images_new_style/";
    public const string CROPPED_IMAGES_FOLDER = "/images/cropped_images/";
	public const string VIDEO_PREVIEW_IMAGES_FOLDER = "/images/video_preview_images/";
	public const string GALLERY_IMAGES_FOLDER = "/images/gallery_images/";
	public const string GALLERY_THUMBNAIL_IMAGES_FOLDER 	= "/images/gallery_thumbnail_images/";
    public const string GALLERY_ANIMATION_IMAGE_FOLDER      = "/images/gallery_animation_images/";
    public const string SELFIE_NAVIGATION_BAR_IMAGES_FOLDER = "/images/selfie_navigation_bar_images/";
    public const string SELFIE_BACKDROP_IMAGES_FOLDER = "/images/selfie_backdrop_images/";
    public const string SELFIE_BACKDROP_THUMBNAIL_IMAGES_FOLDER = "/images/selfie_backdrop_thumbnail_images/";
    public const string AR_POP_LOADING_IMAGES_FOLDER = "/images/ar_pop_loading_images/";

	/// <summary>
	/// All PlayerPrefs keys in this class share one namespace on the device, so a new key must not
	/// reuse any string already used as a key here.
	/// </summary>
	public const string PLAYER_PREFS_PUSH_ID_KEY = "PushNotificationKey";
    public const string PLAYER_PREFS_PUSH_PROVIDER = "PushNotificationProvider";
    public const string PLAYER_PREFS_SHOW_POPLIST_COUNT_KEY = "ShowPoplistCount";

	/// <summary>
	/// The username stored under this key is read by IsAccessible to match access control entries
	/// and by GetHistoriesOnPopsUri to build the user filter.
	/// </summary>
	public const string PLAYER_PREFS_USERNAME_KEY = "username";
	public const string PLAYER_PREFS_DISPLAY_NAME_KEY = "display_name";
	public const string PLAYER_PREFS_REFRESH_TOKEN_KEY = "refresh_token";
	public const string PLAYER_PREFS_USER_TYPE_KEY = "user_type";
	public const string PLAYER_PREFS_ACCESS_TOKEN_KEY = "access_token";
	public const string PLAYER_PREFS_CORNER_IMAGE_MARKER_LASTMODDATE_KEY = "corner_image_marker_lastmoddate";
    public const string PLAYER_PREFS_SELFIE_IMAGE_MARKER_LASTMODDATE_KEY = "selfie_image_marker_lastmoddate";
	public const string PLAYER_PREFS_CORNER_IMAGE_DIRECTORY_PATH_KEY = "corner_image_directory_path_key";
    public const string PLAYER_PREFS_SELFIE_IMAGE_DIRECTORY_PATH_KEY = "selfie_image_directory_path_key";
	public const string PLAYER_PREFS_IS_SAVE_IMAGE_TO_GALLERY_KEY 	= "is_save_image_to_gallery";
    /// <summary>
    /// CurrentUserIsAnonymous treats only the int value 1 under this key as anonymous; a missing
    /// key or any other value means a regular user.
    /// </summary>
    public const string PLAYER_PREFS_IS_ANONYMOUS_KEY 	            = "is_anonymous";

	/// <summary>
	/// These response field names have the same text as PLAYER_PREFS_ACCESS_TOKEN_KEY and
	/// PLAYER_PREFS_REFRESH_TOKEN_KEY, but one set reads a server response and the other is a local
	/// storage key.
	/// </summary>
	public const string AUTH_RESPONSE_FIELD_ACCESS_TOKEN = "access_token";
	public const string AUTH_RESPONSE_FIELD_REFRESH_TOKEN = "refresh_token";
	public const string AUTH_RESPONSE_FIELD_ID_TOKEN = "id_token";

	public const string PLAYERPREF_KEY_ACTION_PANEL_ADD_MESSAGE = "action_panel_add_message";
	public const string PLAYERPREF_KEY_ACTION_PANEL_LIKE = "action_panel_like";


// Constants
    public const string IS_HORIZONTAL_POP = "horizontal";
    /// <summary>
    /// Backing keys for the isBigScreen and serialDetail properties at the end of the class; the
    /// first stores an int, the second a JSON string.
    /// </summary>
    public const string PLAYER_PREFS_KEY_BIGSCREEN = "bigscreen";
    public const string PLAYER_PREFS_KEY_SERIAL_DETAIL = "serial_detail";

    public const string KEY_ENABLE_AUTO_SNAP = "enable_auto_snap";

    /// <summary>
    /// The two int values for the auto-snap setting, 0 for off and 1 for on.
    /// </summary>
    public const int AUTO_SNAP_DISABLED = 0;
    public const int AUTO_SNAP_ENABLED = 1;

    /// <summary>
    /// GetImageWidth and GetImageHeight return these zeros when the node is null or reading fails,
    /// so a caller cannot tell a failed read from a real zero in the JSON.
    /// </summary>
    public const int INVALID_WIDTH = 0;
    public const int INVALID_HEIGHT = 0;
// Constants


    public static string SEED_DATASET_DIR_RELATIVE_PATH = @"/scan-mode-datasets/prod";



// For POP_OVERVIEW
	public static string POP_OVERVIEW_POP_ID_KEY = "pop_id";
	/// <summary>
	/// These keys are static fields, not const or readonly, so any code can reassign them at
	/// runtime, and they cannot be used where a compile-time constant is required, such as a switch
	/// case label.
	/// </summary>
	public static string POP_OVERVIEW_VIEW_COUNT_KEY = "view_count";
	public static string POP_OVERVIEW_LIKE_COUNT_KEY = "like_count";
	public static string POP_OVERVIEW_EXPIRE_DATE_KEY = "expire_date";
	public static string POP_OVERVIEW_POP_TYPE_KEY = "pop_type";
	public static string POP_OVERVIEW_POP_PREVIEW_IMAGE_URL_KEY = "pop_preview_image_url";
	public static string POP_OVERVIEW_POP_IMAGE_URL_KEY = "pop_image_url";
	public static string POP_OVERVIEW_OWNER_DISPLAY_NAME_KEY = "owner_display_name";
	public static string POP_OVERVIEW_OWNER_USER_TYPE_KEY = "owner_user_type";
	public static string POP_OVERVIEW_OWNER_PROFILE_IMAGE_URL_KEY = "owner_profile_image_url";
    public static string POP_OVERVIEW_ENABLED_KEY = "enabled";
	public static string POP_OVERVIEW_BUY_BUTTON_POP_ACTION_ID_KEY = "buy_button_pop_action_id";
	public static string POP_OVERVIEW_BUY_BUTTON_JSON_ATTRIBUTES_KEY = "buy_button_json_attributes";
	public static string POP_OVERVIEW_RESTRICTED_KEY = "restricted";
	public static string POP_OVERVIEW_ACCESS_CONTROL_ENTRIES_KEY = "access_control_entries";

    /// <summary>
    /// Reads the byte length of the file at path and formats it through the double overload.
    /// FileInfo.Length throws if the file does not exist, and that exception is not caught here.
    /// </summary>
    public static string CalculateFileSizeInMb(string path)
    {
        var len = (new FileInfo(path)).Length;
        return CalculateFileSizeInMb(len);
    }

    /// <summary>
    /// Divides by 1024 while the value is at least 1024 and a bigger unit remains. For 1,536,000
    /// bytes: 1500 (KB), then 1.46484375 (MB), printed as "1.46 MB". The unit is capped at GB, so 5
    /// TB prints as "5120 GB", and despite the name the unit can be anything from B to GB.
    /// </summary>
    public static string CalculateFileSizeInMb(double len)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        int order = 0;
        while (len >= 1024 && order + 1 < sizes.Length)
        {
            order++;
            len = len / 1024;
        }

        // Adjust the format string to your preferences. For example "{0:0.#}{1}" would
        // show a single decimal place, and no space.
        String result = String.Format("{0:0.##} {1}", len, sizes[order]);
        return result;
    }

	/// <summary>
	/// Looks up the CanvasGroup on go and applies the overload below. A null object or one without
	/// a CanvasGroup is ignored silently.
	/// </summary>
	public static void EnableCanvasGroup(GameObject go, bool isEnable)
	{
		if (go != null)
		{
			CanvasGroup group = go.GetComponent<CanvasGroup>();
			EnableCanvasGroup(group, isEnable);
		}
	}

	/// <summary>
	/// Alpha, interactable and blocksRaycasts are switched together, so a hidden group also stops
	/// catching touches. The GameObject stays active, so its scripts keep running while hidden.
	/// </summary>
	public static void EnableCanvasGroup(CanvasGroup group, bool isEnable)
	{
		if (group != null)
		{
			group.alpha = (isEnable) ? 1.0f : 0.0f;
			group.interactable = isEnable;
			group.blocksRaycasts = isEnable;
		}
	}

	/// <summary>
	/// Reparents viewController under parent and, when both carry a RectTransform, sets its
	/// offsets. Passing a null for either argument does nothing.
	/// </summary>
	public static void AddAsChild(GameObject viewController, GameObject parent)
	{
		if (viewController != null && parent != null)
		{
			viewController.transform.SetParent(parent.transform);

            RectTransform rectTransform = viewController.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                RectTransform parentTransform = parent.GetComponent<RectTransform>();
                if (parentTransform != null)
                {
                    // Make it fit the parent height & width
                    var epsilon = 0.001f;
                    // Offsets are measured from the anchors, so this fills the parent only when
                    // the child's anchors stretch from 0 to 1. The 0.001 margin makes the child
                    // just slightly larger than the anchor rectangle on every side.
                    rectTransform.offsetMin = (new Vector2(-epsilon, -epsilon));
                    rectTransform.offsetMax = (new Vector2(+epsilon, +epsilon));
                    // SetParent is called without a worldPositionStays argument, which keeps world
                    // scale and can leave an odd local scale under a scaled parent, so the scale
                    // is reset to 1 here.
                    rectTransform.localScale = new Vector3(1, 1, 1);
                }
            }
		}
	}

	/// <summary>
	/// Just forwards to AddAsChild with the canvas as parent, so the same anchor rule for filling
	/// applies.
	/// </summary>
	public static void AddToCanvas(GameObject viewController, GameObject canvas)
	{
		AddAsChild(viewController, canvas);
	}

    /// <summary>
    /// Returns file_url of the file in the first entry of pop_action_files. Any later entries are
    /// ignored, and a missing or empty list or a missing file gives null.
    /// </summary>
    public static string GetPopActionImageUrl(JSONNode popActionNode)
    {
        // pop_action_files
        JSONNode popActionFilesNode = popActionNode[Global.POP_ACTION_FIELD_POP_ACTION_FILES];
        if (popActionFilesNode != null && popActionFilesNode.Count > 0)
        {
            JSONNode fileNode = popActionFilesNode[0][Global.POP_ACTION_FILE_FIELD_FILE];
            if (fileNode != null)
            {
                JSONNode fileUrlNode = fileNode[Global.FILE_FIELD_FILE_URL];
                if (fileUrlNode != null)
                {
                    return fileUrlNode.Value;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Takes the pop's owner node and lets GetProfileImageUrlWithUser walk
    /// profile_image/file/file_url, so it returns null whenever that helper does.
    /// </summary>
    public static string GetProfileImageUrl(JSONNode popJSONNode)
    {
        string url = null;

        JSONNode owner = popJSONNode[Global.POP_FIELD_OWNER];
        url = Global.GetProfileImageUrlWithUser(owner);
        return url;
    }

    /// <summary>
    /// Unlike the other JSON getters here, this one depends on the Utilities singleton being
    /// available.
    /// </summary>
    public static string GetOwnerDisplayName(JSONNode popJSONNode)
    {
        return Utilities.Instance.GetOwnerDisplayNameWithPopActionNode(popJSONNode);
    }

    /// <summary>
    /// Walks owner, then profile_image, then file, and returns null if any of these three levels is
    /// missing. The file_url read at the end has no null check of its own.
    /// </summary>
    public static string GetProfileImageUrlWithUser(JSONNode owner)
    {
        if (owner != null)
        {
            JSONNode profile_image = owner[Global.USER_FIELD_PROFILE_IMAGE];
            if (profile_image != null)
            {
                JSONNode file = profile_image["file"];
                if (file != null)
                {
                    string url = file[Global.FILE_FIELD_FILE_URL].Value;
                    return url;
                }
            }
        }
        return null;
    }

    public static string GetLocalPath(string audioFileUrl)
    {
        string path = SavWav.GetLocalPath(GetLastDirectoryWithFileName(audioFileUrl));
        return path;
    }

    /// <summary>
    /// Keeps only the last URL path segment under an "audio/" prefix: a URL whose path ends in
    /// /files/clip.wav gives "audio/clip.wav". A null URL gives an empty string instead of
    /// throwing.
    /// </summary>
    public static string GetLastDirectoryWithFileName(string audioFileUrl)
    {
        if (audioFileUrl == null)
        {
            return string.Empty;
        }
        // new Uri throws for a relative or malformed string. Two URLs that differ only in their
        // directories map to the same name.
        string fileName = new Uri(audioFileUrl).Segments.Last();
        string prefix = "audio/";
        return prefix + fileName;
    }

    /// <summary>
    /// Measures the shorter side, and only when it exceeds shorterSideMinimumLength calls
    /// ScaleToThumbnail, which sets the longer side to that value. For 1000x500 with 300: 500 &gt;
    /// 300, so the result is 300x150. A texture already at or under the limit is returned as the
    /// same object, not a copy.
    /// </summary>
    public static Texture2D ScaleDown(Texture2D texture, int shorterSideMinimumLength)
    {
        // Reduce size of image with side equaling bigger radius
        int length = 0;
        if (texture.height > texture.width)
        {
            length = texture.width;
        }
        else
        {
            length = texture.height;
        }

        if (length > shorterSideMinimumLength)
        {
            return ScaleToThumbnail(shorterSideMinimumLength, texture);
        }
        return texture;
    }

    /// <summary>
    /// Sets the longer side to side and scales the other to keep the aspect ratio, rounding to the
    /// nearest pixel: 1920x1080 with 256 gives 256 by round(1080*256/1920) = 144. A square texture
    /// takes the else branch and becomes side by side.
    /// </summary>
    public static Texture2D ScaleToThumbnail(int side, Texture2D screenshot)
    {
        int width = 0;
        int height = 0;

        if (screenshot.width > screenshot.height)
        {
            width = side;
            height = Mathf.RoundToInt((float)screenshot.height * (float)width / (float)screenshot.width);
        }
        else
        {
            height = side;
            width = Mathf.RoundToInt((float)screenshot.width * (float)height / (float)screenshot.height);
        }


        return ScaleTexture(screenshot, width, height);
    }


    /// <summary>
    /// Builds a new texture in the source's format without mipmaps and fills every pixel by
    /// bilinear sampling of the source. Unity requires the source to be readable for
    /// GetPixelBilinear, and the loop makes one call per target pixel.
    /// </summary>
    public static Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight)
    {
        Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, false);

        float incX = 1.0f / (float)targetWidth;
        float incY = 1.0f / (float)targetHeight;

        for (int y = 0; y < result.height; y++)
        {
            for (int x = 0; x < result.width; x++)
            {
                // The coordinates are normalized by the target size, so pixel x samples at
                // x/width: a 4-pixel-wide target samples at 0, 0.25, 0.5 and 0.75.
                Color newColor = source.GetPixelBilinear((float)x / (float)result.width, (float)y / (float)result.height);
                result.SetPixel(x, y, newColor);
            }
        }

        // SetPixel changes only the CPU copy; Apply uploads it so the texture shows the new pixels
        // when rendered.
        result.Apply();
        return result;
    }

    /// <summary>
    /// Decides access from the node's restricted flag. With the flag missing the result is false,
    /// and with it set to false the result is true. When restricted, access is granted only if some
    /// access control entry for the stored username has state APPROVED or GRANTED. A REQUESTED,
    /// REJECTED or REVOKED entry, or no entry at all, gives false.
    /// </summary>
    public static bool IsAccessible(JSONNode jnode)
    {
        if (jnode == null) return false;

        JSONNode restricted = jnode[POP_ACTION_FIELD_RESTRICTED];
        if (restricted != null)
        {
            bool isRestricted = restricted.AsBool;
            if (isRestricted)
            {
                // Check access level
                JSONNode access_control_entries = jnode[Global.POP_ACTION_FIELD_ACCESS_CONTROL_ENTRIES];
                if (access_control_entries != null)
                {
                    foreach (var item in access_control_entries.AsArray)
                    {
                        JSONNode state = item[Global.KEY_ACCESS_CONTROL_ENTRIES_STATE];
                        JSONNode userNode = item[Global.KEY_ACCESS_CONTROL_ENTRIES_USER];
                        // The username comes from PlayerPrefs on every loop pass. When the key has
                        // never been set, GetString returns an empty string, so only an entry
                        // whose user value is also empty could match.
                        if (state != null && userNode != null && System.String.Equals(userNode.Value, PlayerPrefs.GetString(Global.PLAYER_PREFS_USERNAME_KEY)))
                        {
                            if (state.AsInt == (int)Global.ACCESS_CONTROL_ENTRY_STATE.GRANTED || state.AsInt == (int)Global.ACCESS_CONTROL_ENTRY_STATE.APPROVED)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            else
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the "image" object inside the first pop_images entry, the node that GetImageUrl, the
    /// size getters and the thumbnail getter read. A missing or empty list gives null.
    /// </summary>
    public static JSONNode GetPopImage(JSONNode popNode)
    {
        if (popNode != null)
        {
            JSONNode pop_images = popNode[Global.POP_FIELD_POP_IMAGES];
            if (pop_images != null && pop_images.AsArray != null && pop_images.AsArray.Count > 0)
            {
                JSONNode popImageNode = pop_images[0];
                JSONNode imageNode = popImageNode[Global.POP_IMAGE_FIELD_IMAGE];
                if (imageNode != null)
                {
                    return imageNode;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Reads "width" as an int. A null node or an exception while reading gives INVALID_WIDTH (0),
    /// and GetImageHeight below follows the same pattern.
    /// </summary>
    public static int GetImageWidth(JSONNode imageNode)
    {
        try
        {
            if (imageNode != null)
            {
                return imageNode["width"].AsInt;
            }
        }
        catch (Exception)
        {
        }
        return Global.INVALID_WIDTH;
    }

    public static int GetImageHeight(JSONNode imageNode)
    {
        try
        {
            if (imageNode != null)
            {
                return imageNode["height"].AsInt;
            }
        }
        catch (Exception)
        {
        }
        return Global.INVALID_HEIGHT;
    }

    /// <summary>
    /// Walks file, then file_url, on an image node as returned by GetPopImage, and returns null if
    /// the node or either level is missing.
    /// </summary>
    public static string GetImageUrl(JSONNode imageNode)
    {
        if (imageNode != null)
        {
            JSONNode fileNode = imageNode[Global.IMAGE_FIELD_FILE];
            if (fileNode != null)
            {
                JSONNode fileUrlNode = fileNode[Global.FILE_FIELD_FILE_URL];
                if (fileUrlNode != null)
                {
                    string url = fileUrlNode.Value;
                    return url;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// An image node passed in is used instead of the pop's first image, which saves repeating the
    /// lookup when the caller already has one. With image left null, the first pop image is used.
    /// </summary>
    public static string GetPopImageUrl(JSONNode popNode, JSONNode image = null)
    {
        if (image == null)
        {
            image = GetPopImage(popNode);
        }
        return GetImageUrl(image);
    }

    /// <summary>
    /// Resolves the image the same way as GetPopImageUrl but reads thumbnail_url directly on the
    /// image node, not under file.
    /// </summary>
    public static string GetPopImageThumbnailUrl(JSONNode popNode, JSONNode image = null)
    {
        if (image == null)
        {
            image = GetPopImage(popNode);
        }
        if (image != null)
        {
            JSONNode thumbnailUrlNode = image[IMAGE_FIELD_THUMBNAIL_URL];
            if (thumbnailUrlNode != null)
            {
                return thumbnailUrlNode.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Each if is checked independently, and since the seven values differ, at most one assignment
    /// happens. Any other Main.POP_TYPE value returns null, so callers must handle a null
    /// vocabulary.
    /// </summary>
    public static string GetVocabId(Main.POP_TYPE popType)
    {
        string vocabulary = null;
        if (popType == Main.POP_TYPE.message_board)
        {
            vocabulary = VOCAB_ID_MESSAGE_BOARD;
        }

        if (popType == Main.POP_TYPE.poster)
        {
            vocabulary = VOCAB_ID_POSTER;
        }

        if (popType == Main.POP_TYPE.business_card)
        {
            vocabulary = VOCAB_ID_BUSINESS_CARD;
        }

        if (popType == Main.POP_TYPE.rich_image)
        {
            vocabulary = VOCAB_ID_RICH_IMAGE;
        }

        if (popType == Main.POP_TYPE.lucky_draw)
        {
            vocabulary = VOCAB_ID_LUCKY_DRAW;
        }

        if (popType == Main.POP_TYPE.shop)
        {
            vocabulary = VOCAB_ID_SNAP_AND_SHOP;
        }

        if (popType == Main.POP_TYPE.imageless)
        {
            vocabulary = VOCAB_ID_IMAGELESS;
        }

        return vocabulary;
    }

    /// <summary>
    /// Picks PNG or JPG encoding from the file name and then stores the bytes with SaveBytesToFile,
    /// so the same folder rules and exception handling apply.
    /// </summary>
    public static void SaveTextureToFile(Texture2D texture, string folder, string filename)
    {
        byte[] bytes = null;
        // A case-insensitive test on the raw ending with no dot check: "photo.PNG" and even
        // "mypng" encode as PNG, while ".jpeg", ".jpg" or no extension at all encode as JPG with
        // the default quality.
        if (filename.EndsWith("png", true, null))
        {
            bytes = texture.EncodeToPNG();
        }
        else
        {
            bytes = texture.EncodeToJPG();
        }

        SaveBytesToFile(bytes, folder, filename);
    }

    /// <summary>
    /// Writes bytes to persistentDataPath/folder/filename, creating the directory chain first if
    /// needed. A null file name or byte array makes it return without writing. Any exception while
    /// opening or writing is caught and dropped, so the caller gets no signal, and the finally
    /// block closes the writer only if one was created.
    /// </summary>
    public static void SaveBytesToFile(byte[] bytes, string folder, string filename)
    {
        if (filename != null && bytes != null)
        {
            string pathToDirectory = Application.persistentDataPath + "/" + folder;

            var exists = Directory.Exists(pathToDirectory);

            if (!exists)
            {
                Directory.CreateDirectory(pathToDirectory);
            }

            string pathToSave = pathToDirectory + "/" + filename;
            BinaryWriter writer = null;
            try
            {
                // FileMode.Create truncates an existing file or creates a new one, so saving under
                // the same name replaces the earlier content.
                FileStream theFileStream = File.Open(pathToSave, FileMode.Create);
                writer = new BinaryWriter(theFileStream);

                writer.Write(bytes);
                writer.Flush();
            }
            catch (System.Exception)
            {

            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }
    }

    /// <summary>
    /// The view-history query, which is GetHistoriesOnPopsUri with the VIEW action type id.
    /// </summary>
    public static string GetViewHistoriesUri()
    {
        return GetHistoriesOnPopsUri(VOCAB_ID_ACTION_TYPE_VIEW);
    }

    /// <summary>
    /// Builds HISTORIES_URI with three filters: the stored username as user, the given action type
    /// id, and the pops resource id. The values are concatenated without escaping.
    /// </summary>
    public static string GetHistoriesOnPopsUri(string actionType)
    {
        string uri = null;
        uri = Global.HISTORIES_URI + "?user=" + PlayerPrefs.GetString(Global.PLAYER_PREFS_USERNAME_KEY) + "&action_type=" + actionType + "&resource=" + Global.VOCAB_ID_RESOURCE_POPS;
        return uri;
    }

    /// <summary>
    /// HasKey is checked first, so a device that never stored the flag counts as not anonymous;
    /// only the stored int 1 counts as anonymous.
    /// </summary>
    public static bool CurrentUserIsAnonymous()
    {
        return PlayerPrefs.HasKey(Global.PLAYER_PREFS_IS_ANONYMOUS_KEY) && PlayerPrefs.GetInt(Global.PLAYER_PREFS_IS_ANONYMOUS_KEY) == 1;
    }

    /// <summary>
    /// Lists pops whose image matches imageId, limited to the valid pop types, and passes the
    /// parsed array to callback. When Main.Instance.HandleRequestError returns false, callback
    /// receives null. A null callback is allowed: the request still runs and the result is dropped.
    /// </summary>
    public static void SearchPopWithImageId(double imageId, System.Action<JSONArray> callback)
    {
        // Swaps the search path for the plain pops listing while keeping the same
        // "?enabled=true&$expand=..." query, then appends the image filter, so the request is a
        // filtered listing rather than a search.
        string uri = Global.NEW_SEARCH_POP_URI.Replace("https://api.popservice.example/platform/peeppop/1.0/pops/search?enabled=true&$expand=", "https://api.popservice.example/platform/peeppop/1.0/pops?enabled=true&$expand=") + "&pop_images/image=" + imageId;
        // An empty validPopTypes list still appends "&pop_type[in]=" with nothing after it.
        string types = string.Join(",", Utilities.Instance.validPopTypes.ToArray());
        uri = uri + "&pop_type[in]=" + types;
        RestStore.Instance.SendJSONRequest(uri, HTTPMethods.Get, null, null, delegate(HTTPRequest theReq, HTTPResponse theResp)
            {
                JSONArray popsArray = null;
                // The body is parsed only after the error check passes, and its top level is read
                // as an array of pops.
                if (Main.Instance.HandleRequestError(theReq, theResp, false))
                {
                    string responseMessage = theResp.DataAsText;
                    JSONNode responseJSONData = JSONNode.Parse(responseMessage);
                    popsArray = responseJSONData.AsArray;
                }
                if (callback != null)
                {
                    callback(popsArray);
                }

            },
            0,
            true);
    }

    /// <summary>
    /// Stored as int 1 or 0. A missing key reads as false, and the setter calls PlayerPrefs.Save so
    /// the value is written to disk right away, not only when the app quits.
    /// </summary>
    public static bool isBigScreen
    {
        get 
        {
            if (PlayerPrefs.HasKey(Global.PLAYER_PREFS_KEY_BIGSCREEN))
            {
                return PlayerPrefs.GetInt(Global.PLAYER_PREFS_KEY_BIGSCREEN) == 1;
            }
            else {
                return false;
            }
        }
        set 
        {
            int tempValue = 0;
            if (value)
            {
                tempValue = 1;
            }
            PlayerPrefs.SetInt(Global.PLAYER_PREFS_KEY_BIGSCREEN, tempValue);
            PlayerPrefs.Save();
        }   
    }
	
    /// <summary>
    /// The getter returns null when the key is missing and otherwise parses the stored string back
    /// into a node. The setter stores the assigned node as a string and saves at once.
    /// </summary>
    public static JSONNode serialDetail
    {
        get
        { 
            if (!PlayerPrefs.HasKey(Global.PLAYER_PREFS_KEY_SERIAL_DETAIL)) return null;
            return JSON.Parse(PlayerPrefs.GetString(Global.PLAYER_PREFS_KEY_SERIAL_DETAIL));
        }

        set 
        {
            PlayerPrefs.SetString(Global.PLAYER_PREFS_KEY_SERIAL_DETAIL, value);
            PlayerPrefs.Save();
        }   
    }

}
/// @} 
