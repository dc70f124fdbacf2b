/*
 * Keeps one spinner overlay, reached through a static accessor that finds one in the scene or
 * builds it from a prefab under the object named Canvas, then brings its parent to the front.
 * Showing toggles the parent's Image and either blocks input or lets it pass through the parent's
 * CanvasGroup. After quit the accessor returns null.
 */
using UnityEngine;
using UnityEngine.UI;

public class Spinner : SpinnerBase {

	// Protected constructor to prevent instances of Spinner from being created
	// outside the private class scope
	protected Spinner() {}

	#region Singleton

	private static object _lock = new object(); // Static object used to lock threads accessing Instance
	private static bool applicationIsQuitting = false;
	private static Spinner _instance = null;

	public static Spinner Instance
	{
		get
		{
			// Once the application starts quitting the flag stays set, so Instance returns null from
			// then on. Callers that dereference it directly will throw.
			if (applicationIsQuitting) {
				Debug.LogWarning("[Singleton] Instance '"+ typeof(Spinner) +
				                 "' already destroyed on application quit." +
				                 " Won't create again - returning null.");
				return null;
			}
			
			lock(_lock)
			{
				if (_instance == null)
				{
					_instance = (Spinner) FindObjectOfType(typeof(Spinner));
					
					// If the search finds a duplicate, the first match is returned as is, without
					// being brought to the front.
					if ( FindObjectsOfType(typeof(Spinner)).Length > 1 )
					{
						Debug.LogError("[Singleton] Something went really wrong " +
						               " - there should never be more than 1 singleton!" +
						               " Reopening the scene might fix it.");

						return _instance;
					}

					GameObject resourceGameObject;
					RectTransform rt;

					if (_instance == null)
					{
						// With none in the scene, the prefab is loaded from Resources and the
						// Spinner is taken from its children.
						resourceGameObject = (GameObject)Instantiate(Resources.Load("Prefabs/spinner"));
						_instance = resourceGameObject.GetComponentInChildren<Spinner>();
						resourceGameObject.transform.SetParent(GameObject.Find("Canvas").transform);
						rt = resourceGameObject.GetComponent<RectTransform>(); 

						if (rt != null) {
							// Unit scale and zero offsets make the rect fill its anchors after
							// reparenting.
							rt.localScale = new Vector3(1f, 1f, 1f);
							rt.offsetMax = new Vector2(0f, 0f);
							rt.offsetMin = new Vector2(0f, 0f);
						}
					}
					else
					{
						Debug.Log("[Singleton] Using instance already created: " + _instance.gameObject.name);
					}
				}

				// Moving the parent to the last sibling makes it draw after, and so above, the
				// rest of the canvas's UI.
				_instance.gameObject.transform.parent.SetAsLastSibling();
				return _instance;
			}
		}
	}

	public void OnApplicationQuit () {
		applicationIsQuitting = true;
	}

	public void OnDestroy () {
		// Only the current instance clears the static reference, so the next access searches or
		// builds again.
		if (_instance == this) {
			_instance = null;
		}
	}

	#endregion Singleton


	#region Implementation

	void Start() {
	}

	public static void ShowStatic(bool allowsInteraction = true) {
		if (allowsInteraction) {
			Instance.ShowAndAllowInteraction();
		} else {
			Instance.Show();
		}
	}

	public static void HideStatic() {
		Instance.Hide();
	}

	public void ShowAndAllowInteraction() {
		SetRendererEnabled(true, true);
		Play();
	}

	/// <summary>
	/// The one-argument form always blocks interaction while shown.
	/// </summary>
	protected override void SetRendererEnabled(bool enabled) {
		SetRendererEnabled(enabled, false);
	}

	private void SetRendererEnabled(bool enabled, bool allowsInteraction = false) {
		base.SetRendererEnabled(enabled);
		Image image = transform.parent.GetComponent<Image>();
		if (image != null) {
			image.enabled = enabled;
		}
		if (allowsInteraction) {
			// This changes only the parameter, not the component's enabled flag, so the Image
			// stays shown while the CanvasGroup lets input through.
			enabled = false;
		}
		CanvasGroup cg = transform.parent.GetComponent<CanvasGroup>();
		if (cg != null) {
			cg.interactable = enabled;
			cg.blocksRaycasts = enabled;
		}
	}

	#endregion Implementation
}
