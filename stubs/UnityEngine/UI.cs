// Stand-in for the Unity engine: the UI (UnityEngine.UI and the canvas types of UnityEngine) as plain state
// with working events: Button.onClick, Toggle.isOn, InputField text/onEndEdit, Slider, ScrollRect...
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

	[Serializable]
	public class RectOffset
	{
		public int left, right, top, bottom;
		public RectOffset() { }
		public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
	}

	public sealed class Canvas : Behaviour
	{
		float m_scaleFactor = 1f;
		public RenderMode renderMode { get; set; }
		public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentsInParent<Canvas>(true).Length == 0;
		public Canvas rootCanvas { get { var c = this; foreach (var p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
		/// <summary>From the CanvasScaler on a root canvas, else as set.</summary>
		public float scaleFactor
		{
			// On a root canvas with an enabled CanvasScaler, every read recomputes the scaler's
			// value here, and a value set by hand is ignored while the scaler is on; in Unity the
			// scaler writes the canvas's stored scale factor during its update, and reads give
			// that stored value.
			get { var s = isRootCanvas ? GetComponent<UI.CanvasScaler>() : null; return s != null && s.enabled ? s.ComputeScale() : isRootCanvas ? m_scaleFactor : rootCanvas.scaleFactor; }
			set => m_scaleFactor = value;
		}
	}

	public sealed class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }
	}

	public sealed class CanvasRenderer : Component
	{
		float m_alpha = 1f;
		public void SetAlpha(float alpha) => m_alpha = alpha;
		public float GetAlpha() => m_alpha;
	}

	public static class RectTransformUtility
	{
		/// <summary>UI world space is screen pixels (root canvases sit at the screen's centre, scaled by their
		/// scale factor), so the camera only matters for world-space canvases.</summary>
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			Vector3 world = cam != null ? cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - cam.transform.position.z)) : (Vector3)screenPoint;
			localPoint = rect.InverseTransformPoint(world);
			// Always true in this stub, unlike Unity, which gives false when the screen point's
			// ray does not meet the rectangle's plane.
			return true;
		}
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
	}
}

namespace UnityEngine.UI
{
	[RequireComponent(typeof(CanvasRenderer))]
	public class Graphic : UIBehaviour
	{
		[SerializeField] Color m_Color = Color.white;
		[SerializeField] Material m_Material;
		public virtual Color color { get => m_Color; set => m_Color = value; }
		public virtual Material material { get => m_Material; set => m_Material = value; }
		public RectTransform rectTransform => (RectTransform)transform;
		public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
		/// <summary>Nothing is drawn, so the fade is at its end at once.</summary>
		public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
	}

	public class Text : Graphic
	{
		[SerializeField] string m_Text = "";
		public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
		public int fontSize { get; set; } = 14;
		/// <summary>Estimated: each character half the font size wide.</summary>
		public float preferredWidth => m_Text.Split('\n').Max(l => l.Length) * fontSize * 0.5f;
		/// <summary>Estimated: lines wrapped at the rect's width, each line as high as the font size.</summary>
		public float preferredHeight
		{
			get
			{
				float w = rectTransform.rect.width, charW = fontSize * 0.5f;
				return m_Text.Split('\n').Sum(l => w > 0 ? Math.Max(1, (int)Math.Ceiling(l.Length * charW / w)) : 1) * fontSize;
			}
		}
	}

	public class Image : Graphic
	{
		public enum Type { Simple, Sliced, Tiled, Filled }
		[SerializeField] Sprite m_Sprite;
		float m_fillAmount = 1f;
		public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
		public Type type { get; set; }
		public float fillAmount { get => m_fillAmount; set => m_fillAmount = Mathf.Clamp01(value); }
	}

	public class RawImage : Graphic
	{
		[SerializeField] Texture m_Texture;
		public Texture texture { get => m_Texture; set => m_Texture = value; }
	}

	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		[SerializeField] bool m_Interactable = true;
		public bool interactable { get => m_Interactable; set => m_Interactable = value; }
		/// <summary>Not interactable also when a parent CanvasGroup says so.</summary>
		public virtual bool IsInteractable()
		{
			if (!m_Interactable) return false;
			foreach (var g in GetComponentsInParent<CanvasGroup>(true)) { if (!g.interactable) return false; if (g.ignoreParentGroups) break; }
			return true;
		}
		/// <summary>
		/// Always null in this stub, as is FindSelectableOnDown; Unity picks a neighbour in that
		/// direction from the navigation settings.
		/// </summary>
		public virtual Selectable FindSelectableOnUp() => null;
		public virtual Selectable FindSelectableOnDown() => null;
		public virtual void OnPointerDown(PointerEventData eventData) { }
		public virtual void OnPointerUp(PointerEventData eventData) { }
		public virtual void OnPointerEnter(PointerEventData eventData) { }
		public virtual void OnPointerExit(PointerEventData eventData) { }
		public virtual void OnSelect(BaseEventData eventData) { }
		public virtual void OnDeselect(BaseEventData eventData) { }
	}

	public class Button : Selectable, IPointerClickHandler
	{
		[Serializable] public class ButtonClickedEvent : UnityEvent { }
		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
		public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
		/// <summary>A tap on the button: onClick runs when the button is active and interactable.</summary>
		public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
	}

	public class InputField : Selectable, IPointerClickHandler
	{
		public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		[SerializeField] string m_Text = "";
		[SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
		public ContentType contentType { get; set; }
		public string text { get => m_Text; set => m_Text = value ?? ""; }
		public bool isFocused { get; private set; }
		public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
		/// <summary>Focus (the keyboard opens); leaving it (OnDeselect) ends the edit: onEndEdit gets the text.</summary>
		public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
		public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
		public override void OnDeselect(BaseEventData eventData) { if (!isFocused) return; isFocused = false; m_OnEndEdit.Invoke(m_Text); }
	}

	public class Slider : Selectable
	{
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		[SerializeField] float m_Value, m_MinValue, m_MaxValue = 1f;
		public SliderEvent onValueChanged = new SliderEvent();
		public float minValue { get => m_MinValue; set { m_MinValue = value; this.value = m_Value; } }
		public float maxValue { get => m_MaxValue; set { m_MaxValue = value; this.value = m_Value; } }
		/// <summary>Kept between minValue and maxValue; a change fires onValueChanged.</summary>
		public float value
		{
			get => m_Value;
			set { float v = Mathf.Clamp(value, m_MinValue, m_MaxValue); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); }
		}
	}

	public class Scrollbar : Selectable
	{
		[Serializable] public class ScrollEvent : UnityEvent<float> { }
		[SerializeField] float m_Value;
		public ScrollEvent onValueChanged = new ScrollEvent();
		public float value { get => m_Value; set { float v = Mathf.Clamp01(value); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); } }
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable] public class ToggleEvent : UnityEvent<bool> { }
		[SerializeField] bool m_IsOn;
		public ToggleEvent onValueChanged = new ToggleEvent();
		/// <summary>A change fires onValueChanged.</summary>
		public bool isOn { get => m_IsOn; set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); } }
		public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
	}

	/// <summary>Nothing is dragged, so the content moves only when a normalized position is set: 1 shows the
	/// content's top (left for 0), 0 its bottom; content no larger than the view stays put.</summary>
	public class ScrollRect : UIBehaviour
	{
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
		public RectTransform content;
		public RectTransform viewport;
		public ScrollRectEvent onValueChanged = new ScrollRectEvent();
		public Vector2 velocity { get; set; }
		RectTransform View => viewport != null ? viewport : (RectTransform)transform;
		float Free(int axis) => content == null ? 0f : content.rect.size[axis] - View.rect.size[axis];
		float Get(int axis)
		{
			float free = Free(axis);
			if (free <= 0f) return axis == 1 ? 1f : 0f;
			return axis == 1 ? 1f - content.anchoredPosition.y / free : -content.anchoredPosition.x / free;
		}
		void Set(int axis, float value)
		{
			float free = Free(axis);
			if (free <= 0f) return;
			var p = content.anchoredPosition;
			if (axis == 1) p.y = (1f - value) * free; else p.x = -value * free;
			if (p == content.anchoredPosition) return;
			content.anchoredPosition = p;
			onValueChanged.Invoke(new Vector2(Get(0), Get(1)));
		}
		public float horizontalNormalizedPosition { get => Get(0); set => Set(0, value); }
		public float verticalNormalizedPosition { get => Get(1); set => Set(1, value); }
	}

	public class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
		public ScaleMode uiScaleMode { get; set; }
		public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
		public float matchWidthOrHeight { get; set; }
		/// <summary>The ConstantPixelSize setting, as Unity keeps it.</summary>
		public float scaleFactor { get; set; } = 1f;
		/// <summary>Unity's rule for ScaleWithScreenSize: 2 to the lerp of the log2 width and height ratios.</summary>
		internal float ComputeScale()
		{
			// ConstantPhysicalSize also gives scaleFactor here, where Unity works it out from the
			// screen's dpi. Only the MatchWidthOrHeight rule exists, with no Expand or Shrink
			// mode. Example: a 1080x1920 screen, the 800x600 default reference and match 0 give lw
			// = log2(1.35), so the scale is 1.35; match 1 gives 1920/600 = 3.2.
			if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
			float lw = Mathf.Log(Screen.width / referenceResolution.x) / Mathf.Log(2), lh = Mathf.Log(Screen.height / referenceResolution.y) / Mathf.Log(2);
			return Mathf.Pow(2, Mathf.LerpUnclamped(lw, lh, matchWidthOrHeight));
		}
	}

	/// <summary>Layout is not run (nothing is drawn); the layout components keep their settings.</summary>
	public class LayoutElement : UIBehaviour
	{
		public float minWidth { get; set; } = -1;
		public float minHeight { get; set; } = -1;
		public float preferredWidth { get; set; } = -1;
		public float preferredHeight { get; set; } = -1;
	}
	public abstract class LayoutGroup : UIBehaviour { public RectOffset padding { get; set; } = new RectOffset(); }
	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup { public float spacing { get; set; } }
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
	public class GridLayoutGroup : LayoutGroup { public Vector2 cellSize { get; set; } = new Vector2(100, 100); }
}
