using UnityEngine;

/// <summary>
/// Pop screen that can be shared or reported (ActionPanel, ConsumeMultimediaPopPanel): the like and
/// view counts of PopDetailViewController plus the id of the pop shown.
/// </summary>
public class SharePopViewController : PopDetailViewController {

	protected virtual string GetPopId() {
		return GetResourcePrimaryReferenceId();
	}
}
