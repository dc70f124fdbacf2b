// Working replacement for the LeanTween library: written from its callers in src/.
// Each call starts a linear tween from the current value to the target; a hidden LeanTween
// MonoBehaviour advances the active tweens by Time.deltaTime in its next Update (so a zero duration
// completes there, never during the call) and calls the tween's onComplete at the end. A tween
// whose object has been destroyed is dropped.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LTDescr
{
	internal UnityEngine.Object target;
	internal Action<float> apply;
	internal float duration;
	internal float elapsed;
	internal Action onComplete;

	public LTDescr setOnComplete(Action onComplete)
	{
		this.onComplete = onComplete;
		return this;
	}

	/// <summary>Advances the tween; true once it has finished or its object is gone.</summary>
	internal bool Step(float deltaTime)
	{
		if (target == null)
			return true;
		elapsed += deltaTime;
		float t = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
		apply(t);
		return t >= 1f;
	}
}

public class LeanTween : MonoBehaviour
{
	static LeanTween instance;
	static List<LTDescr> tweens = new List<LTDescr>();

	/// <summary>Fades the alpha of the UI graphic (Image, Text...) on the object.</summary>
	public static LTDescr alpha(RectTransform rectTrans, float to, float time)
	{
		Graphic graphic = rectTrans.GetComponent<Graphic>();
		float from = graphic != null ? graphic.color.a : 0f;
		return Add(rectTrans, time, t => {
			if (graphic != null) {
				Color c = graphic.color;
				c.a = Mathf.Lerp(from, to, t);
				graphic.color = c;
			}
		});
	}

	public static LTDescr alphaCanvas(CanvasGroup canvasGroup, float to, float time)
	{
		float from = canvasGroup.alpha;
		return Add(canvasGroup, time, t => canvasGroup.alpha = Mathf.Lerp(from, to, t));
	}

	/// <summary>Moves a UI element's anchored position.</summary>
	public static LTDescr move(RectTransform rectTrans, Vector3 to, float time)
	{
		Vector2 from = rectTrans.anchoredPosition;
		Vector2 target = new Vector2(to.x, to.y);
		return Add(rectTrans, time, t => rectTrans.anchoredPosition = Vector2.Lerp(from, target, t));
	}

	public static LTDescr moveLocalX(GameObject gameObject, float to, float time)
	{
		Transform trans = gameObject.transform;
		float from = trans.localPosition.x;
		return Add(gameObject, time, t => {
			Vector3 p = trans.localPosition;
			p.x = Mathf.Lerp(from, to, t);
			trans.localPosition = p;
		});
	}

	static LTDescr Add(UnityEngine.Object target, float time, Action<float> apply)
	{
		if (instance == null) {
			GameObject go = new GameObject("~LeanTween");
			DontDestroyOnLoad(go);
			instance = go.AddComponent<LeanTween>();
		}
		LTDescr tween = new LTDescr { target = target, apply = apply, duration = time };
		tweens.Add(tween);
		return tween;
	}

	void Update()
	{
		// A copy, since an onComplete may start new tweens.
		foreach (LTDescr tween in tweens.ToArray()) {
			if (tween.Step(Time.deltaTime)) {
				tweens.Remove(tween);
				if (tween.onComplete != null && tween.target != null)
					tween.onComplete();
			}
		}
	}
}
