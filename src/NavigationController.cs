/*
 * Keeps a stack of UI screens parented to a canvas: pushing brings a new top in over the previous
 * screen, and popping moves the top away to reveal the one below. Screens with an enabled Animator
 * are driven through the "Open" bool, with coroutines waiting for the Open or Closed state; others
 * slide along local X with LeanTween. Each push or pop sends will/did appear and disappear calls
 * to ViewController components. The completion handlers hide the covered screen, or remove the
 * popped one and destroy it when this controller created it from Resources.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class NavigationController : MonoBehaviour
{
	/// <summary>
	/// State OpenPanelDelayed waits for; also the bool parameter hashed in OnEnable.
	/// </summary>
	private const string kOpenStateName = "Open";
	/// <summary>
	/// State ClosePanelDelayed waits for once the Open bool is cleared.
	/// </summary>
	private const string kClosedStateName = "Closed";
	/// <summary>
	/// Seconds for animated pushes and pops; non-animated ones pass zero.
	/// </summary>
	private const float kDefaultAnimationDuration = 0.3f;

	/// <summary>
	/// Zero until OnEnable runs.
	/// </summary>
	private int mOpenParameterId;
	/// <summary>
	/// Non-null only while a pop started with a callback waits for its animation; with
	/// mGameObjectShownDelegate it makes up isInTransition.
	/// </summary>
	private OnGameObjectDismissed mGameObjectDismissedDelegate;
	private OnGameObjectShown mGameObjectShownDelegate;
	private Canvas mCanvas;
	private float mCanvasWidth;
	/// <summary>
	/// The navigation stack: index 0 is the root, the last entry is the visible top.
	/// </summary>
	private List<GameObject> mGameObjects;
	/// <summary>
	/// Objects made by InstantiateGameObject; only these are destroyed when they leave the stack.
	/// </summary>
	private List<GameObject> mInstantiatedGameObjects;

	public delegate void OnGameObjectInstantiated(GameObject gameObject);
	public delegate void OnGameObjectDismissed();
	public delegate void OnGameObjectShown();

	/// <summary>
	/// Must be set before any push, since PushGameObject ignores calls while no canvas is set.
	/// </summary>
	public Canvas canvas
	{
		set {mCanvas = value;}
	}

	public GameObject topGameObject
	{
		get
		{
			if (gameObjects.Count > 0)
			{
				return gameObjects[gameObjects.Count - 1];
			}
			else
			{
				return null;
			}
		}
	}

	/// <summary>
	/// Returns null when index is at or past the stack size.
	/// </summary>
	public GameObject GameObjectAtIndex(int index)
	{
		if (gameObjects.Count > index) 
		{
			return gameObjects[index];
		}
		else 
		{
			return null;
		}
	}

	/// <summary>
	/// Canvas width from its sizeDelta, or 0 without a canvas or RectTransform; used as the
	/// off-screen target of a default pop.
	/// </summary>
	private float canvasWidth
	{
		get
		{
			float result = 0f;
			if (mCanvas != null) 
			{
				RectTransform rectTransform = (mCanvas == null) ? null : mCanvas.GetComponent<RectTransform>();
				if (rectTransform != null) 
				{	
					result = rectTransform.sizeDelta.x;
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Transitions started with null callbacks leave both fields null, so they never block a later
	/// call; this lets the loops in SetGameObjects push several screens in a row.
	/// </summary>
	private bool isInTransition
	{
		get {return mGameObjectDismissedDelegate != null || mGameObjectShownDelegate != null;}
	}

	private List<GameObject> gameObjects
	{
		get
		{
			if (mGameObjects == null)
			{
				mGameObjects = new List<GameObject>();
			}
			return mGameObjects;
		}
	}

	private List<GameObject> instantiatedGameObjects
	{
		get
		{
			if (mInstantiatedGameObjects == null)
			{
				mInstantiatedGameObjects = new List<GameObject>();
			}
			return mInstantiatedGameObjects;
		}
	}

	public static ViewController GetViewController(GameObject gameObject)
	{
		if (gameObject != null)
		{
			ViewController controller = gameObject.GetComponent<ViewController>();
			return controller;
		}
		return null;
	}

	/// <summary>
	/// Must run before any Animator-driven transition, which sets and reads the Open bool through
	/// this id.
	/// </summary>
	public void OnEnable()
	{
		mOpenParameterId = Animator.StringToHash(kOpenStateName);                              
	}

	public void SetRootGameObject(GameObject rootGameObject)
	{
		SetRootGameObject(rootGameObject, false);
	}

	/// <summary>
	/// If rootGameObject already is the root, nothing happens, even with screens above it. Example:
	/// stack [A, B, C] and new root D: B and C are removed at once, A is popped without animation
	/// (root allowed), and D is pushed from the pop callback. With an empty stack D is pushed
	/// directly.
	/// </summary>
	public void SetRootGameObject(GameObject rootGameObject, bool isAnimated)
	{
		if (rootGameObject != null) 
		{
			if (gameObjects.Count > 0)
			{
				if (rootGameObject != gameObjects[0]) 
				{
					if (gameObjects.Count > 1) 
					{
						RemoveGameObjectsRange(1, gameObjects.Count - 1);
					}
					// Pop the root and then push the new root
					PopGameObject(true, false, delegate
						{
							PushGameObject(rootGameObject, isAnimated);
						});
				}
			}
			else
			{
				PushGameObject(rootGameObject, isAnimated);
			}
		}
	}

	public void SetRootGameObject(string path)
	{
		SetRootGameObject(path, false);
	}
	
	public void SetRootGameObject(string path, bool isAnimated)
	{
		SetRootGameObject(path, isAnimated, null);
	}

	public void SetRootGameObject(string path, bool isAnimated, OnGameObjectInstantiated theDelegate)
	{
		SetRootGameObject(InstantiateGameObject(path, theDelegate), isAnimated);
	}

	/// <summary>
	/// Picks one of three cases by where the list's last element already sits in the stack.
	/// </summary>
	public void SetGameObjects(List<GameObject> newGameObjects, bool isAnimated)
	{
		if (newGameObjects != null && newGameObjects.Count > 0) 
		{
			GameObject newTop = newGameObjects[newGameObjects.Count - 1];
			GameObject prevTop = topGameObject;
			int index = gameObjects.IndexOf(newTop);
			// New top not on the stack: all but the current top are removed at once, the top is
			// popped (root allowed), and the list is pushed in order from the pop callback, with
			// only the last push animated.
			if (index == -1) 
			{
				if (gameObjects.Count > 1) 
				{
					// Removes all but the top
					RemoveGameObjectsRange(0, gameObjects.Count - 1);
				}
				if (gameObjects.Count > 0) 
				{
					// Pop the current root and then push the new ones afterwards
					PopGameObject(true, false, delegate
					{
						// Push the new game objects
						for (int i = 0; i < newGameObjects.Count; i++) 
						{
							PushGameObject(newGameObjects[i], i == (newGameObjects.Count - 1) && isAnimated);
						}
					});
				}
				else 
				{
					// Push the new game objects
					for (int i = 0; i < newGameObjects.Count; i++) 
					{
						PushGameObject(newGameObjects[i], i == (newGameObjects.Count - 1) && isAnimated);
					}
				}
			}
			else if (index == gameObjects.Count - 1) 
			{
				// New top is already the visible top: the stack is emptied with zero-duration
				// moves, sparing the listed objects from destruction, and the list is pushed again
				// without animation.
				RemoveAllGameObjectsKeeping(g => newGameObjects.Contains(g));
				foreach (GameObject gameObject in newGameObjects) 
				{
					PushGameObject(gameObject, false);
				}
			}
			else 
			{
				// New top lies lower in the stack: the list is laid under the current top with
				// zero-duration moves and no completion handler, then the old top is put back and
				// popped. Example: stack [A, B, C], list [A, B]: the stack becomes [A, B, C] and
				// popping C reveals B.
				RemoveAllGameObjectsKeeping(g => newGameObjects.Contains(g) || g == prevTop);
				foreach (GameObject gameObject in newGameObjects) 
				{
					gameObjects.Add(gameObject);
					AnimatePushGameObject(gameObject, 0f, null, null);
				}
				gameObjects.Add(prevTop);
				PopGameObject(isAnimated);
			}
		}
	}

	public void SetGameObjects(List<string> newGameObjects, bool isAnimated)
	{
		SetGameObjects(newGameObjects, isAnimated, null);
	}

	public void SetGameObjects(List<string> newGameObjects, bool isAnimated, OnGameObjectInstantiated theDelegate)
	{
		if (newGameObjects != null) 
		{
			List<GameObject> gameObjects = new List<GameObject>();
			foreach (string path in newGameObjects) 
			{
				gameObjects.Add(InstantiateGameObject(path, theDelegate));
			}
			SetGameObjects(gameObjects, isAnimated);
		}
	}

	public void PushGameObject(GameObject gameObject, bool isAnimated)
	{
		PushGameObject(gameObject, isAnimated, null);
	}

	/// <summary>
	/// Ignored during a transition with a pending callback, or when the object or canvas is null.
	/// The current top loses interaction through a CanvasGroup, added if missing, until a pop makes
	/// it the top again. The new object is on the stack before its animation starts, so
	/// topGameObject already returns it.
	/// </summary>
	public void PushGameObject(GameObject gameObject, bool isAnimated, OnGameObjectShown theDelegate)
	{
		if (isInTransition) 
		{
			return;
		}
		if (gameObject != null && mCanvas != null) 
		{
			ViewController topController = GetViewController(topGameObject);
			if (topController != null) 
			{
				CanvasGroup canvasGroup = topController.GetComponent<CanvasGroup> ();
				if (canvasGroup == null) 
				{
					canvasGroup = topController.gameObject.AddComponent<CanvasGroup> ();
				}
				canvasGroup.interactable = false;
				topController.ViewWillDisappear();
			}
			gameObject.SetActive(true);
			gameObjects.Add(gameObject);
			ViewController controller = GetViewController(gameObject);
			if(controller != null)
			{
				controller.ViewWillAppear();
			}
			AnimatePushGameObject(gameObject, isAnimated ? kDefaultAnimationDuration : 0f, theDelegate);
		}
	}

	public void PushGameObject(string path, bool isAnimated = true)
	{
		PushGameObject(path, isAnimated, null);
	}

	public void PushGameObject(string path, bool isAnimated, OnGameObjectShown theDelegate)
	{
		PushGameObject(path, isAnimated, theDelegate, null);
	}

	public void PushGameObject(string path, bool isAnimated, OnGameObjectShown showDelegate, OnGameObjectInstantiated instantiateDelegate)
	{
		PushGameObject(InstantiateGameObject(path, instantiateDelegate), isAnimated, showDelegate);
	}

	private void AnimatePushGameObject(GameObject gameObject, float duration, OnGameObjectShown theDelegate)
	{
		AnimatePushGameObject(gameObject, duration, theDelegate, OnPushGameObjectAnimationComplete);
	}
 
	/// <summary>
	/// action runs when the Animator reaches Open or the tween ends; a null action gives a bare
	/// move with no completion handling. Both offsets get the same value, which shifts the rect
	/// without resizing it.
	/// </summary>
	private void AnimatePushGameObject(GameObject gameObject, float duration, OnGameObjectShown theDelegate, System.Action action)
	{
		bool useDefaultTransition = ShouldUseDefaultTransition(gameObject);
		if (gameObject != null) 
		{
			mGameObjectShownDelegate = theDelegate;
			gameObject.transform.SetParent (mCanvas.transform);
			RectTransform rectTransform = gameObject.GetComponent<RectTransform> ();
			if (rectTransform != null)
			{
				Vector2 initialOffset = GetInitialOffset (gameObject);
				rectTransform.offsetMin = initialOffset;
				rectTransform.offsetMax = initialOffset;
				rectTransform.localScale = new Vector3 (1f, 1f, 1f);
			}
			if (!useDefaultTransition)
			{
				Animator animator = gameObject.GetComponent<Animator> ();
				animator.transform.SetAsLastSibling ();
				// Setting Open starts the Animator transition that OpenPanelDelayed then polls.
				animator.SetBool (mOpenParameterId, true);
				StartCoroutine (OpenPanelDelayed (animator, action));
			}
			else 
			{
				// Slides from the start offset to local X 0.
				LTDescr tween = LeanTween.moveLocalX (gameObject, 0f, duration);
				if (tween != null)
				{
					tween.setOnComplete(action);
				}
			}
		}
	}

	/// <summary>
	/// Start position for a push, scaled by the CanvasScaler factor (1 without one). Default
	/// transition: nonzero initialX is used, e.g. initialX 100, initialY 20, factor 2 give (200,
	/// 40); otherwise one canvas width to the right, so it slides in from the right edge. Animator
	/// transition: the scaled initial values, or zero without a controller.
	/// </summary>
	private Vector2 GetInitialOffset(GameObject gameObject)
	{
		if (gameObject != null)
		{
			RectTransform rectTransform = mCanvas.GetComponent<RectTransform>();
			bool useDefaultTransition = ShouldUseDefaultTransition(gameObject);
			if (useDefaultTransition) 
			{
				ViewController controller = GetViewController(gameObject);
				CanvasScaler scaler = (mCanvas == null) ? null : mCanvas.GetComponent<CanvasScaler>();
				if (controller != null && controller.initialX != 0f)
				{
					float scaleFactor = (scaler == null) ? 1f : scaler.scaleFactor;
					return new Vector2(controller.initialX * scaleFactor, controller.initialY * scaleFactor);
				}
				else
				{
					return new Vector2(rectTransform.sizeDelta.x, 0f);
				}
			}
			else
			{
				ViewController controller = GetViewController(gameObject);
				CanvasScaler scaler = (mCanvas == null) ? null : mCanvas.GetComponent<CanvasScaler>();
				if (controller != null)
				{
					float scaleFactor = (scaler == null) ? 1f : scaler.scaleFactor;
					return new Vector2(controller.initialX * scaleFactor, controller.initialY * scaleFactor);
				}
			}
		}
		return new Vector2(0f, 0f);
	}

	/// <summary>
	/// A null object, no Animator or a disabled Animator means the LeanTween path.
	/// </summary>
	private bool ShouldUseDefaultTransition(GameObject gameObject)
	{
		if (gameObject != null) 
		{
			Animator animator = gameObject.GetComponent<Animator> ();
			return animator == null || animator.enabled == false;
		}
		return true;
	}

	/// <summary>
	/// Polls each frame end until layer 0 shows Open outside a transition, or until the Open bool
	/// has been cleared, e.g. by a pop; either way action then runs.
	/// </summary>
	private IEnumerator OpenPanelDelayed(Animator animator, System.Action action)
	{
		if (animator != null && animator.enabled == true)
		{
			bool openStateReached = false;
			bool wantToOpen = true;
			while (!openStateReached && wantToOpen)
			{
				if (!animator.IsInTransition(0))
				{
					openStateReached = animator.GetCurrentAnimatorStateInfo(0).IsName(kOpenStateName);
				}
				wantToOpen = animator.GetBool(mOpenParameterId);
				yield return new WaitForEndOfFrame();
			}
			if (action != null)
			{
				action();
			}
		}
	}

	/// <summary>
	/// The screen below is hidden only now, so it stays visible behind the incoming one during the
	/// animation. The field is cleared before the call so the callback can itself push or pop.
	/// </summary>
	private void OnPushGameObjectAnimationComplete()
	{
		if (gameObjects.Count > 1) 
		{
			GameObject previousGameObject = gameObjects[gameObjects.Count - 2];
			previousGameObject.SetActive(false);	
			ViewController previousController = GetViewController(previousGameObject);
			if(previousController != null)
			{
				previousController.ViewDidDisappear();
			}
		}
		if (gameObjects.Count > 0) 
		{
			GameObject gameObject = gameObjects[gameObjects.Count - 1];
			ViewController controller = gameObject.GetComponent<ViewController>();
			if(controller != null)
			{
				controller.ViewDidAppear();
			}
		}
		
		OnGameObjectShown theDelegate = mGameObjectShownDelegate;
		mGameObjectShownDelegate = null;
		if (theDelegate != null)
		{
			theDelegate();
		}
	}

	public void PopGameObject(bool isAnimated = true)
	{
		PopGameObject(isAnimated, null);
	}

	public void PopGameObject(bool isAnimated, OnGameObjectDismissed theDelegate)
	{
		PopGameObject(false, isAnimated, theDelegate);
	}

	/// <summary>
	/// allowRootGameObject lets SetRootGameObject and SetGameObjects pop the last screen; the
	/// public overloads always keep the root.
	/// </summary>
	private void PopGameObject(bool allowRootGameObject, bool isAnimated, OnGameObjectDismissed theDelegate)
	{
		if (isInTransition) 
		{
			return;
		}
		if (!allowRootGameObject && gameObjects.Count <= 1) 
		{
			return;
		}
		// Activated before the top starts leaving, so it shows through as the top moves away.
		if (gameObjects.Count > 1) 
		{
			GameObject gameObject = gameObjects[gameObjects.Count - 2];
			gameObject.SetActive(true);
			ViewController controller = GetViewController(gameObject);
			if(controller != null)
			{
				controller.ViewWillAppear();
			}
		}
		if (gameObjects.Count > 0) 
		{
			GameObject gameObject = topGameObject;
			ViewController controller = GetViewController(gameObject);
			if(controller != null)
			{
				controller.ViewWillDisappear();
			}
			AnimatePopGameObject(gameObject, isAnimated ? kDefaultAnimationDuration : 0f, theDelegate);
		}
	}

	/// <summary>
	/// Controller of the screen directly below; null for the root or a screen not on the stack.
	/// </summary>
	public ViewController GetPopToViewController(ViewController controller)
	{
		if (controller != null) 
		{
			GameObject gameObject = controller.gameObject;
			int index = gameObjects.IndexOf (gameObject);
			if (index > 0) 
			{
				GameObject popToGameObject = gameObjects[index - 1];
				return GetViewController (popToGameObject);
			}
		}
		return null;
}

	private void AnimatePopGameObject(GameObject gameObject, float duration, OnGameObjectDismissed theDelegate)
	{
		AnimatePopGameObject(gameObject, duration, theDelegate, OnPopGameObjectAnimationComplete);
	}

	/// <summary>
	/// Animator screens get Open cleared and wait for Closed. Default screens slide along local X,
	/// back to the scaled initialX when it is nonzero, otherwise past the canvas right edge.
	/// </summary>
	private void AnimatePopGameObject(GameObject gameObject, float duration, OnGameObjectDismissed theDelegate, System.Action action)
	{
		if (gameObject != null) 
		{
			mGameObjectDismissedDelegate = theDelegate;
			bool useDefaultTransition = ShouldUseDefaultTransition(gameObject);
			if (!useDefaultTransition)
			{
				Animator animator = gameObject.GetComponent<Animator> ();
				if (animator != null && animator.enabled == true) 
				{
					animator.SetBool (mOpenParameterId, false);
					StartCoroutine (ClosePanelDelayed (animator, action));
				}
			}
			else
			{
				ViewController controller = GetViewController(gameObject);
				if (controller != null && controller.initialX != 0f)
				{
					float toX = 0f;
					CanvasScaler scaler = (mCanvas == null) ? null : mCanvas.GetComponent<CanvasScaler>();
					if (controller != null)
					{
						float scaleFactory = (scaler == null) ? 1f : scaler.scaleFactor;
						toX = controller.initialX * scaleFactory;
					}
					LTDescr tween = LeanTween.moveLocalX (gameObject, toX, duration);
					if (tween != null)
					{
						tween.setOnComplete(action);
					}
				}
				else
				{
					// rect.x divided by the pivot gives minus the object's width: width 300 and
					// pivot 0.5 give rect.x -150 and offX -300, so with canvas width 800 the
					// target is 1100. With pivot 0, offX stays 0.
					float offX = 0f;
					RectTransform rect = gameObject.GetComponent<RectTransform> () ;
					if(rect != null)
					{
						offX = rect.rect.x;
						if(rect.pivot.x > 0)
						{
							offX /= rect.pivot.x;
						}						
					} 
					LTDescr tween = LeanTween.moveLocalX (gameObject, canvasWidth + Mathf.Abs (offX), duration);
					if (tween != null)
					{
						tween.setOnComplete(action);
					}
				}
			}
		}
	}

	/// <summary>
	/// Mirrors OpenPanelDelayed: stops on Closed or when Open is set again, then runs action.
	/// </summary>
	private IEnumerator ClosePanelDelayed(Animator animator, System.Action action)
	{
		if (animator != null && animator.enabled == true) 
		{
			bool closeStateReached = false;
			bool wantToClose = true;
			while (!closeStateReached && wantToClose) 
			{
				if (!animator.IsInTransition (0)) 
				{
					closeStateReached = animator.GetCurrentAnimatorStateInfo (0).IsName (kClosedStateName);
				}
				wantToClose = !animator.GetBool (mOpenParameterId);
				yield return new WaitForEndOfFrame ();
			}
			
			if (action != null) 
			{
				action ();
			}
		}
	}

	/// <summary>
	/// Removes count entries from index without completion handlers: each moves away with zero
	/// duration, topmost first, then entries leave the stack and owned ones are destroyed.
	/// </summary>
	private void RemoveGameObjectsRange(int index, int count)
	{
		if (index < gameObjects.Count && index > -1 && (count - index) <= gameObjects.Count)
		{
			List<GameObject> gameObjectsToRemove = gameObjects.GetRange(index, count);
			gameObjectsToRemove.Reverse();
			foreach (GameObject gameObject in gameObjectsToRemove) 
			{
				AnimatePopGameObject(gameObject, 0f, null, null);
			}
			List<GameObject> gameObjectsToDestroy = gameObjects.GetRange(index, count);
			gameObjects.RemoveRange(index, count);	
			foreach (GameObject gameObject in gameObjectsToDestroy) 
			{
				DestoryInstantiatedGameObject(gameObject);
			}
		}
	}

	/// <summary>
	/// Empties the stack like RemoveGameObjectsRange, but the screens that isKept picks are not
	/// destroyed, since they go back on the stack.
	/// </summary>
	private void RemoveAllGameObjectsKeeping(System.Predicate<GameObject> isKept)
	{
		// Kept objects leave instantiatedGameObjects during the removal, so
		// DestoryInstantiatedGameObject finds no entry for them, and are re-registered so a later
		// removal still destroys them.
		List<GameObject> keptInstantiated = instantiatedGameObjects.FindAll(isKept);
		instantiatedGameObjects.RemoveAll(isKept);
		RemoveGameObjectsRange(0, gameObjects.Count);
		instantiatedGameObjects.AddRange(keptInstantiated);
	}

	/// <summary>
	/// theDelegate runs before ViewDidLoad, so it can configure the object first. Returns null for
	/// a null or empty path.
	/// </summary>
	private GameObject InstantiateGameObject(string path, OnGameObjectInstantiated theDelegate)
	{
		if (path != null && path.Length > 0) 
		{
			GameObject prefab = Resources.Load(path) as GameObject;
			GameObject gameObject = Object.Instantiate(prefab);
            if (gameObject != null)
			{
				instantiatedGameObjects.Add(gameObject);
				if (theDelegate != null) 
				{
					theDelegate(gameObject);
				}
				ViewController controller = GetViewController(gameObject);
				if(controller != null)
				{
					controller.ViewDidLoad();
				}
			}
			return gameObject;
		}
		return null;
	}

	/// <summary>
	/// Objects pushed by reference are only dropped from the stack, not destroyed.
	/// </summary>
	private void DestoryInstantiatedGameObject(GameObject gameObject)
	{
		if (gameObject != null)
		{
			int index = instantiatedGameObjects.IndexOf(gameObject);
			if (index > -1)
			{
				instantiatedGameObjects.RemoveAt(index);
				Object.Destroy(gameObject);
			}
		}
	}

	/// <summary>
	/// Removes the entries between gameObject and the top at once, then pops the top, so one
	/// animation plays. Example: stack [A, B, C, D], target A: 4-0-2 = 2 entries (B, C) go from
	/// index 1, then popping D reveals A.
	/// </summary>
	public void PopToGameObject(GameObject gameObject, bool isAnimated, OnGameObjectDismissed theDelegate)
	{
		if (gameObject != null)
		{
			int index = gameObjects.IndexOf(gameObject);
			if (index == -1) 
			{
				return;
			}
			int gameObjectsToPop = (gameObjects.Count - index) - 2;
			RemoveGameObjectsRange(index + 1, gameObjectsToPop);
			PopGameObject(isAnimated, theDelegate);
		}
	}
	
	public void PopToRootGameObject(bool isAnimated = true)
	{
		PopToRootGameObject(isAnimated, null);
	}

	public void PopToRootGameObject(bool isAnimated, OnGameObjectDismissed theDelegate)
	{
		GameObject rootGameObject = (gameObjects.Count > 0) ? gameObjects[0] : null;
		PopToGameObject(rootGameObject, isAnimated, theDelegate);
	}

	/// <summary>
	/// Drops the top only after its animation and restores interaction on the new top. The field is
	/// cleared before the call so the callback may start a new transition.
	/// </summary>
	private void OnPopGameObjectAnimationComplete()
	{
		if (gameObjects.Count > 0) 
		{
			GameObject removedGameObject = gameObjects[gameObjects.Count - 1];
			removedGameObject.SetActive(false);		
			ViewController removedController = GetViewController(removedGameObject);
			if(removedController != null)
			{
				removedController.ViewDidDisappear();
			}
			gameObjects.RemoveAt(gameObjects.Count - 1);
			DestoryInstantiatedGameObject(removedGameObject);
		}
		if (gameObjects.Count > 0) 
		{
			GameObject gameObject = gameObjects[gameObjects.Count - 1];
			ViewController controller = GetViewController(gameObject);
			if(controller != null)
			{
				CanvasGroup canvasGroup = controller.GetComponent<CanvasGroup> ();
				if (canvasGroup == null)
				{
					canvasGroup = controller.gameObject.AddComponent<CanvasGroup> ();
				}
				canvasGroup.interactable = true;
				controller.ViewDidAppear();
			}
		}
		
		OnGameObjectDismissed theDelegate = mGameObjectDismissedDelegate;
		mGameObjectDismissedDelegate = null;
		if (theDelegate != null)
		{
			theDelegate();
		}
	}

	/// <summary>
	/// Returns null for null, the root, or an object not on the stack.
	/// </summary>
	public GameObject GetParentGameObject(GameObject gameObject)
	{
		if (gameObject == null) 
		{
			return null;
		}
		int index = gameObjects.IndexOf(gameObject);
		if (index <= 0) 
		{
			return null;
		}
		return gameObjects [index - 1];
	}

	public void RemovePrevious()
	{
		// Drops only the list entry for the screen below the top; the screen is neither hidden nor
		// destroyed.
		if (gameObjects.Count > 2) 
		{
			gameObjects.RemoveAt(gameObjects.Count - 2);
		}
	}
}
