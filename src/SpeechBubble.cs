/*
 * Cycles speech-bubble planes through two textures and a hidden state on each touch. All state is
 * static: mIndexList lists the bubbles that react, mBubbleIndexList holds each bubble's state (0,
 * 1 or 2), and the texture and object arrays are copied from the instance in Start. A touch moves
 * each listed bubble one state on, fading it out and, for state 1, fading it back in with its
 * second texture after half a second. RemoveIndex resets a bubble to state 0 and its first
 * texture.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SpeechBubble : MonoBehaviour
{

	public static List<int> mIndexList;
	/// <summary>
	/// Five slots, created by the first Start and shared by all instances.
	/// </summary>
	public static List<int> mBubbleIndexList;

	public GameObject mButton;

	public Texture2D[] bubbles;

	public GameObject[] mbubbleGameObjects;

	/// <summary>
	/// Two textures per bubble: bubble i uses sbubbles[i * 2 + state], so bubble 3 in state 1 uses
	/// sbubbles[7].
	/// </summary>
	public static Texture2D[] sbubbles;
	public static GameObject[] bubbleGameObjects;

	public static bool skipChange;
	public GameObject[] blockingButtons;

	public static void AddIndex ( int index ) 
	{
		// No duplicate check; an index added twice is advanced twice per touch.
		mIndexList.Add (index);
	}

	public static void RemoveIndex( int index)
	{
		mBubbleIndexList [index] = 0;
		Animator anim = bubbleGameObjects [index].GetComponent<Animator> ();
		bubbleGameObjects [index].GetComponent<Renderer> ().material.mainTexture = sbubbles [index * 2 + mBubbleIndexList [index]];
		if (anim != null) {
			anim.enabled = true;
			anim.Play ("FadeInPlane");
		}
		// List.Remove drops only the first occurrence.
		mIndexList.Remove (index);
	}

	// Use this for initialization
	void Start () 
	{
		if (mIndexList == null)
			mIndexList = new List<int>();
		if (mBubbleIndexList == null) {
			mBubbleIndexList = new List<int> ();
			for (int i = 0; i < 5; i++) {
				mBubbleIndexList.Add(0);
			}
		}

		// The statics take this instance's arrays and the instance fields are cleared; a Start on
		// another instance would replace them for every bubble.
		bubbleGameObjects = mbubbleGameObjects;
		sbubbles = bubbles;

		mbubbleGameObjects = null;
		bubbles = null;
	}

	// Update is called once per frame
	void Update () 
	{
		foreach ( Touch touch in Input.touches) {
			if (touch.phase == TouchPhase.Began) {
				DidClickOrTouchPosition (touch.position);
			}	
		}
	}

	void DidClickOrTouchPosition(Vector3 position){
		// Touches over UI, or any touch while skipChange is set, are ignored, but only while some
		// bubble is listed.
		if (mIndexList.Count > 0) {
			Debug.Log("position "+position.x + position.y);
			if (UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject() || skipChange)
			{
				Debug.Log("left-click over a GUI element!");
				return;
			} else {
				Debug.Log("just a left-click!");
				Debug.Log("Change speech bubble");
			}
		}

		for (int i = 0; i < mIndexList.Count; i++) {
			int index = mIndexList [i];
			Debug.Log ("index "+index);
			if (index < bubbleGameObjects.Length) {
				GameObject plane = bubbleGameObjects [index];

				if(plane != null){
					Debug.Log("Plane is not null");
				}else{
					Debug.Log("Plane is null");
				}
				Debug.Log("bubble index before: "+mBubbleIndexList[index]);
				// A bubble in state 2, or one still playing FadeOutPlane, makes the method return,
				// so bubbles later in the list are not advanced on this touch.
				if (mBubbleIndexList [index] == 2) {
					return;
				}
				Animator speechBubbleAnimator = plane.GetComponent<Animator> ();
				if (speechBubbleAnimator.GetCurrentAnimatorStateInfo(0).IsName("FadeOutPlane")) {
					Debug.Log("already playing...");
					return;
				}

				// State path per touch: 0 → 1 fades out, then back in with the second texture; 1 →
				// 2 fades out and stays out until RemoveIndex.
				if (mBubbleIndexList [index] == 0) {
					mBubbleIndexList [index] = 1;
				} else if (mBubbleIndexList [index] == 1) {
					mBubbleIndexList [index] = 2;
				}else{
					mBubbleIndexList[index] = 0;
				}

				Debug.Log("bubble index after: "+mBubbleIndexList[index]);

				if (mBubbleIndexList [index] == 2) {
					if (speechBubbleAnimator != null) {
						speechBubbleAnimator.enabled = true;
						speechBubbleAnimator.Play ("FadeOutPlane");
					}
				}else if(mBubbleIndexList[index] != 0){
					if (speechBubbleAnimator != null) {
						speechBubbleAnimator.enabled = true;
						speechBubbleAnimator.Play ("FadeOutPlane");
					}
					// The state is passed by value, so the texture chosen is the one for the state
					// at the moment of this touch.
					StartCoroutine(FadeInAfter(index,mBubbleIndexList[index],plane));
				}
			}
		}
	}

	/// <summary>
	/// Waits half a second, then plays the Idle state.
	/// </summary>
	IEnumerator IdleAfter(GameObject plane)
	{
		yield return new WaitForSeconds (0.5f);
		Animator speechBubbleAnimator = plane.GetComponent<Animator> ();
		if (speechBubbleAnimator != null) {
			speechBubbleAnimator.Play ("Idle");
		}
	}

	IEnumerator FadeInAfter(int index, int theIndex, GameObject plane)
	{
		yield return new WaitForSeconds (0.5f);
		plane.GetComponent<Renderer> ().material.mainTexture = sbubbles [index*2 + theIndex];
		Animator speechBubbleAnimator = plane.GetComponent<Animator> ();
		if (speechBubbleAnimator != null) {
			speechBubbleAnimator.Play ("FadeInPlane");
		}
	}
}
