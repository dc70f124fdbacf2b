/// <summary>
/// How long an answer may be reused before it is fetched again (RestStore.SendJSONRequest).
/// </summary>
public enum eBISForceUpdateTimeIntervalType {
	EQUAL_TO_POP_CACHING_DURATION
}
