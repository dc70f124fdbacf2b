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
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
	public enum HorizontalWrapMode { Wrap, Overflow }
	public enum VerticalWrapMode { Truncate, Overflow }
	public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

	public class Font : Object
	{
		public Font() { }
		public Font(string name) { this.name = name; }
		public int fontSize { get; set; }
	}

	[Serializable]
	public class RectOffset
	{
		public int left, right, top, bottom;
		public RectOffset() { }
		public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
		public int horizontal => left + right;
		public int vertical => top + bottom;
	}

	public sealed class Canvas : Behaviour
	{
		float m_scaleFactor = 1f;
		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
		public int sortingOrder { get; set; }
		public bool overrideSorting { get; set; }
		public bool pixelPerfect { get; set; }
		public float planeDistance { get; set; } = 100f;
		public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
		public Canvas rootCanvas { get { var c = this; foreach (var p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
		/// <summary>From the CanvasScaler on a root canvas, else as set.</summary>
		public float scaleFactor
		{
			get { var s = isRootCanvas ? GetComponent<UI.CanvasScaler>() : null; return s != null && s.enabled ? s.ComputeScale() : isRootCanvas ? m_scaleFactor : rootCanvas.scaleFactor; }
			set => m_scaleFactor = value;
		}
		public static void ForceUpdateCanvases() { }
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
		Color m_color = Color.white;
		public void SetAlpha(float alpha) => m_alpha = alpha;
		public float GetAlpha() => m_alpha;
		public void SetColor(Color color) => m_color = color;
		public Color GetColor() => m_color;
		public bool cull { get; set; }
		public void Clear() { }
	}

	public static class RectTransformUtility
	{
		/// <summary>UI world space is screen pixels (root canvases sit at the screen's centre, scaled by their
		/// scale factor), so the camera only matters for world-space canvases.</summary>
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			Vector3 world = cam != null ? cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - cam.transform.position.z)) : (Vector3)screenPoint;
			localPoint = rect.InverseTransformPoint(world);
			return true;
		}
		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local);
			worldPoint = rect.TransformPoint(local);
			return true;
		}
		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
		{
			ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local);
			return rect.rect.Contains(local);
		}
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
	}
}

namespace UnityEngine.UI
{
	public class Graphic : UIBehaviour
	{
		[SerializeField] Color m_Color = Color.white;
		[SerializeField] Material m_Material;
		public virtual Color color { get => m_Color; set => m_Color = value; }
		public virtual Material material { get => m_Material; set => m_Material = value; }
		public Material materialForRendering => material;
		public bool raycastTarget { get; set; } = true;
		public virtual Texture mainTexture => null;
		public RectTransform rectTransform => (RectTransform)transform;
		public Canvas canvas => GetComponentInParent<Canvas>();
		public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
		/// <summary>No rendering, so the fade is at its end at once.</summary>
		public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
		public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => canvasRenderer.SetColor(targetColor);
		public virtual void SetAllDirty() { }
		public virtual void SetVerticesDirty() { }
		public virtual void SetLayoutDirty() { }
		public virtual void SetNativeSize() { }
		public Rect GetPixelAdjustedRect() => rectTransform.rect;
	}

	public class MaskableGraphic : Graphic
	{
		public bool maskable { get; set; } = true;
	}

	public class Text : MaskableGraphic
	{
		[SerializeField] string m_Text = "";
		public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
		public Font font { get; set; }
		public int fontSize { get; set; } = 14;
		public FontStyle fontStyle { get; set; }
		public TextAnchor alignment { get; set; }
		public bool supportRichText { get; set; } = true;
		public bool resizeTextForBestFit { get; set; }
		public int resizeTextMinSize { get; set; } = 10;
		public int resizeTextMaxSize { get; set; } = 40;
		public float lineSpacing { get; set; } = 1f;
		public HorizontalWrapMode horizontalOverflow { get; set; }
		public VerticalWrapMode verticalOverflow { get; set; }
		/// <summary>Estimated: each character half the font size wide.</summary>
		public float preferredWidth => m_Text.Split('\n').Max(l => l.Length) * fontSize * 0.5f;
		/// <summary>Estimated: lines wrapped at the rect's width, each line the font size times line spacing.</summary>
		public float preferredHeight
		{
			get
			{
				float w = rectTransform.rect.width, charW = fontSize * 0.5f;
				int lines = m_Text.Split('\n').Sum(l => horizontalOverflow == HorizontalWrapMode.Wrap && w > 0 ? Math.Max(1, (int)Math.Ceiling(l.Length * charW / w)) : 1);
				return lines * fontSize * lineSpacing;
			}
		}
	}

	public class Image : MaskableGraphic
	{
		public enum Type { Simple, Sliced, Tiled, Filled }
		public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
		[SerializeField] Sprite m_Sprite;
		float m_fillAmount = 1f;
		public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
		public Sprite overrideSprite { get; set; }
		public Type type { get; set; }
		public FillMethod fillMethod { get; set; }
		public int fillOrigin { get; set; }
		public bool fillClockwise { get; set; } = true;
		public bool fillCenter { get; set; } = true;
		public float fillAmount { get => m_fillAmount; set => m_fillAmount = Mathf.Clamp01(value); }
		public bool preserveAspect { get; set; }
		public override Texture mainTexture => (overrideSprite ?? sprite)?.texture;
		public override void SetNativeSize() { if (sprite != null) rectTransform.sizeDelta = sprite.rect.size; }
	}

	public class RawImage : MaskableGraphic
	{
		[SerializeField] Texture m_Texture;
		public Texture texture { get => m_Texture; set => m_Texture = value; }
		public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
		public override Texture mainTexture => m_Texture;
		public override void SetNativeSize() { if (m_Texture != null) rectTransform.sizeDelta = new Vector2(m_Texture.width, m_Texture.height); }
	}

	[Serializable]
	public struct ColorBlock
	{
		public Color normalColor, highlightedColor, pressedColor, disabledColor;
		public float colorMultiplier, fadeDuration;
		public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.grey, disabledColor = Color.grey, colorMultiplier = 1, fadeDuration = 0.1f };
	}
	[Serializable]
	public struct SpriteState { public Sprite highlightedSprite, pressedSprite, disabledSprite; }
	[Serializable]
	public struct Navigation
	{
		public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
		public Mode mode { get; set; }
		public Selectable selectOnUp { get; set; }
		public Selectable selectOnDown { get; set; }
		public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
	}

	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		public enum Transition { None, ColorTint, SpriteSwap, Animation }
		[SerializeField] bool m_Interactable = true;
		[SerializeField] Graphic m_TargetGraphic;
		public bool interactable { get => m_Interactable; set => m_Interactable = value; }
		public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
		public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
		public Transition transition { get; set; } = Transition.ColorTint;
		public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
		public SpriteState spriteState { get; set; }
		public Navigation navigation { get; set; } = Navigation.defaultNavigation;
		public Animator animator => GetComponent<Animator>();
		/// <summary>Not interactable also when a parent CanvasGroup says so.</summary>
		public virtual bool IsInteractable()
		{
			if (!m_Interactable) return false;
			foreach (var g in GetComponentsInParent<CanvasGroup>(true)) { if (!g.interactable) return false; if (g.ignoreParentGroups) break; }
			return true;
		}
		public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
		public virtual Selectable FindSelectableOnUp() => navigation.selectOnUp;
		public virtual Selectable FindSelectableOnDown() => navigation.selectOnDown;
		public virtual void OnPointerDown(PointerEventData eventData) { }
		public virtual void OnPointerUp(PointerEventData eventData) { }
		public virtual void OnPointerEnter(PointerEventData eventData) { }
		public virtual void OnPointerExit(PointerEventData eventData) { }
		public virtual void OnSelect(BaseEventData eventData) { }
		public virtual void OnDeselect(BaseEventData eventData) { }
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable] public class ButtonClickedEvent : UnityEvent { }
		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
		public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
		/// <summary>A click (what a tap on the button does): onClick runs when the button is active and interactable.</summary>
		public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
		public virtual void OnSubmit(BaseEventData eventData) => OnPointerClick(null);
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable] public class ToggleEvent : UnityEvent<bool> { }
		public enum ToggleTransition { None, Fade }
		[SerializeField] bool m_IsOn;
		[SerializeField] ToggleGroup m_Group;
		public ToggleEvent onValueChanged = new ToggleEvent();
		public Graphic graphic;
		public ToggleTransition toggleTransition;
		public ToggleGroup group
		{
			get => m_Group;
			set { m_Group?.UnregisterToggle(this); m_Group = value; if (value != null && isActiveAndEnabled) value.RegisterToggle(this); if (m_IsOn) value?.NotifyToggleOn(this); }
		}
		public bool isOn { get => m_IsOn; set => Set(value, true); }
		public void SetIsOnWithoutNotify(bool value) => Set(value, false);
		void Set(bool value, bool notify)
		{
			if (m_IsOn == value) return;
			if (!value && m_Group != null && !m_Group.allowSwitchOff && m_Group.ActiveToggles().All(t => t == this) && m_Group.m_Toggles.Contains(this)) return;
			m_IsOn = value;
			if (value) m_Group?.NotifyToggleOn(this, notify);
			if (notify) onValueChanged.Invoke(m_IsOn);
		}
		void OnEnable() => m_Group?.RegisterToggle(this);
		void OnDisable() => m_Group?.UnregisterToggle(this);
		public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
	}

	public class ToggleGroup : UIBehaviour
	{
		internal List<Toggle> m_Toggles = new List<Toggle>();
		public bool allowSwitchOff;
		public void RegisterToggle(Toggle t) { if (!m_Toggles.Contains(t)) m_Toggles.Add(t); }
		public void UnregisterToggle(Toggle t) => m_Toggles.Remove(t);
		public void NotifyToggleOn(Toggle t) => NotifyToggleOn(t, true);
		internal void NotifyToggleOn(Toggle t, bool notify)
		{
			foreach (var o in m_Toggles.ToList()) if (o != t) { if (notify) o.isOn = false; else o.SetIsOnWithoutNotify(false); }
		}
		public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);
		public IEnumerable<Toggle> ActiveToggles() => m_Toggles.Where(t => t.isOn);
		public void SetAllTogglesOff() { bool was = allowSwitchOff; allowSwitchOff = true; foreach (var t in m_Toggles.ToList()) t.isOn = false; allowSwitchOff = was; }
	}

	public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
	{
		public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
		public enum InputType { Standard, AutoCorrect, Password }
		public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
		public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		[Serializable] public class OnChangeEvent : UnityEvent<string> { }
		public delegate char OnValidateInput(string text, int charIndex, char addedChar);
		[SerializeField] string m_Text = "";
		[SerializeField] int m_CharacterLimit;
		[SerializeField] Text m_TextComponent;
		[SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
		[SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
		public Graphic placeholder;
		public ContentType contentType { get; set; }
		public InputType inputType { get; set; }
		public LineType lineType { get; set; }
		public CharacterValidation characterValidation { get; set; }
		public TouchScreenKeyboardType keyboardType { get; set; }
		public bool readOnly { get; set; }
		public bool shouldHideMobileInput { get; set; }
		public char asteriskChar { get; set; } = '*';
		public bool multiLine => lineType != LineType.SingleLine;
		public OnValidateInput onValidateInput { get; set; }
		public int caretPosition { get; set; }
		public int selectionAnchorPosition { get; set; }
		public int selectionFocusPosition { get; set; }
		public bool isFocused { get; private set; }
		public bool wasCanceled { get; private set; }
		public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
		public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
		public SubmitEvent onSubmit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
		public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public OnChangeEvent onValueChange { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); text = m_Text; } }
		/// <summary>Setting the text cuts it at characterLimit and fires onValueChanged when it changes.</summary>
		public string text
		{
			get => m_Text;
			set
			{
				value ??= "";
				if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
				if (value == m_Text) return;
				m_Text = value; caretPosition = value.Length;
				UpdateLabel();
				m_OnValueChanged.Invoke(m_Text);
			}
		}
		void UpdateLabel()
		{
			if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password || inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
			if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(m_Text);
		}
		public void ActivateInputField() { if (IsActive() && IsInteractable()) { isFocused = true; wasCanceled = false; } }
		/// <summary>Ends editing: onEndEdit gets the text, as when the keyboard closes.</summary>
		public void DeactivateInputField() { if (!isFocused) return; isFocused = false; m_OnEndEdit.Invoke(m_Text); }
		public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;
		public void MoveTextStart(bool shift) => caretPosition = 0;
		public void ForceLabelUpdate() => UpdateLabel();
		public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
		public virtual void OnSubmit(BaseEventData eventData) => DeactivateInputField();
		public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
	}

	public class Slider : Selectable
	{
		public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		[SerializeField] float m_Value, m_MinValue, m_MaxValue = 1f;
		[SerializeField] bool m_WholeNumbers;
		public SliderEvent onValueChanged = new SliderEvent();
		public Direction direction { get; set; }
		public RectTransform fillRect { get; set; }
		public RectTransform handleRect { get; set; }
		public float minValue { get => m_MinValue; set { m_MinValue = value; this.value = m_Value; } }
		public float maxValue { get => m_MaxValue; set { m_MaxValue = value; this.value = m_Value; } }
		public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; this.value = m_Value; } }
		public float value
		{
			get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value;
			set
			{
				float v = Mathf.Clamp(value, m_MinValue, m_MaxValue);
				if (m_WholeNumbers) v = Mathf.Round(v);
				if (v == m_Value) return;
				m_Value = v; onValueChanged.Invoke(v);
			}
		}
		public float normalizedValue { get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0 : Mathf.InverseLerp(m_MinValue, m_MaxValue, value); set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value); }
	}

	public class Scrollbar : Selectable
	{
		public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
		[Serializable] public class ScrollEvent : UnityEvent<float> { }
		[SerializeField] float m_Value, m_Size = 0.2f;
		public ScrollEvent onValueChanged = new ScrollEvent();
		public Direction direction { get; set; }
		public int numberOfSteps { get; set; }
		public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
		public float value
		{
			get => m_Value;
			set { float v = Mathf.Clamp01(value); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); }
		}
	}

	/// <summary>Positions follow the content's and viewport's rects: a normalized position of 1 shows the
	/// content's top (left for 0), 0 its bottom; content no larger than the view stays put.</summary>
	public class ScrollRect : UIBehaviour
	{
		public enum MovementType { Unrestricted, Elastic, Clamped }
		public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
		public RectTransform content;
		public RectTransform viewport;
		public bool horizontal = true, vertical = true, inertia = true;
		public MovementType movementType = MovementType.Elastic;
		public float elasticity = 0.1f, decelerationRate = 0.135f, scrollSensitivity = 1f;
		public Scrollbar horizontalScrollbar, verticalScrollbar;
		public ScrollRectEvent onValueChanged = new ScrollRectEvent();
		public Vector2 velocity { get; set; }
		public void StopMovement() => velocity = Vector2.zero;
		RectTransform View => viewport != null ? viewport : (RectTransform)transform;
		float Free(int axis) => content == null ? 0 : content.rect.size[axis] - View.rect.size[axis];
		float Get(int axis)
		{
			float free = Free(axis);
			if (free <= 0f) return axis == 1 ? 1f : 0f;
			return axis == 1 ? 1f - content.anchoredPosition.y / free : -content.anchoredPosition.x / free;
		}
		void Set(int axis, float value)
		{
			float free = Free(axis); if (content == null) return;
			var p = content.anchoredPosition;
			if (free > 0f) { if (axis == 1) p.y = (1f - value) * free; else p.x = -value * free; }
			if (p == content.anchoredPosition) return;
			content.anchoredPosition = p;
			onValueChanged.Invoke(normalizedPosition);
		}
		public float horizontalNormalizedPosition { get => Get(0); set => Set(0, value); }
		public float verticalNormalizedPosition { get => Get(1); set => Set(1, value); }
		public Vector2 normalizedPosition { get => new Vector2(Get(0), Get(1)); set { Set(0, value.x); Set(1, value.y); } }
	}

	public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
	public class RectMask2D : UIBehaviour { }
	public class BaseMeshEffect : UIBehaviour { }
	public class Shadow : BaseMeshEffect
	{
		public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
		public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
		public bool useGraphicAlpha { get; set; } = true;
	}
	public class Outline : Shadow { }
	public class GraphicRaycaster : UIBehaviour { public bool ignoreReversedGraphics { get; set; } = true; }

	public class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
		public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
		public ScaleMode uiScaleMode { get; set; }
		public ScreenMatchMode screenMatchMode { get; set; }
		public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
		public float matchWidthOrHeight { get; set; }
		public float scaleFactor { get; set; } = 1f;
		public float referencePixelsPerUnit { get; set; } = 100f;
		/// <summary>Unity's rule: with ScaleWithScreenSize and MatchWidthOrHeight, the log2-lerp of the width and height ratios.</summary>
		internal float ComputeScale()
		{
			if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
			float lw = Mathf.Log(Screen.width / referenceResolution.x) / Mathf.Log(2), lh = Mathf.Log(Screen.height / referenceResolution.y) / Mathf.Log(2);
			switch (screenMatchMode)
			{
				case ScreenMatchMode.Expand: return Mathf.Min(Screen.width / referenceResolution.x, Screen.height / referenceResolution.y);
				case ScreenMatchMode.Shrink: return Mathf.Max(Screen.width / referenceResolution.x, Screen.height / referenceResolution.y);
				default: return Mathf.Pow(2, Mathf.LerpUnclamped(lw, lh, matchWidthOrHeight));
			}
		}
	}

	public interface ILayoutElement
	{
		float minWidth { get; }
		float preferredWidth { get; }
		float minHeight { get; }
		float preferredHeight { get; }
	}

	public class LayoutElement : UIBehaviour, ILayoutElement
	{
		public bool ignoreLayout { get; set; }
		public float minWidth { get; set; } = -1;
		public float minHeight { get; set; } = -1;
		public float preferredWidth { get; set; } = -1;
		public float preferredHeight { get; set; } = -1;
		public float flexibleWidth { get; set; } = -1;
		public float flexibleHeight { get; set; } = -1;
	}

	/// <summary>Layout is not run (nothing is drawn); the groups keep their settings and report the size
	/// their active children ask for.</summary>
	public abstract class LayoutGroup : UIBehaviour, ILayoutElement
	{
		public RectOffset padding { get; set; } = new RectOffset();
		public TextAnchor childAlignment { get; set; }
		protected IEnumerable<RectTransform> Children => transform.m_children.Where(c => c.gameObject.activeSelf && !(c.GetComponent<LayoutElement>()?.ignoreLayout ?? false)).Cast<RectTransform>();
		internal static float Preferred(RectTransform t, int axis)
		{
			var le = t.GetComponent<LayoutElement>();
			float v = le != null ? (axis == 0 ? le.preferredWidth : le.preferredHeight) : -1;
			if (v >= 0) return v;
			var g = t.GetComponent<LayoutGroup>();
			if (g != null) return axis == 0 ? g.preferredWidth : g.preferredHeight;
			return t.rect.size[axis];
		}
		public virtual float minWidth => padding.horizontal;
		public virtual float minHeight => padding.vertical;
		public abstract float preferredWidth { get; }
		public abstract float preferredHeight { get; }
	}
	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		public float spacing { get; set; }
		public bool childForceExpandWidth { get; set; } = true;
		public bool childForceExpandHeight { get; set; } = true;
		public bool childControlWidth { get; set; } = true;
		public bool childControlHeight { get; set; } = true;
		protected float Along(int axis) { var c = Children.ToList(); return c.Sum(t => Preferred(t, axis)) + spacing * Math.Max(0, c.Count - 1); }
		protected float Across(int axis) => Children.Select(t => Preferred(t, axis)).DefaultIfEmpty(0).Max();
	}
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
		public override float preferredWidth => padding.horizontal + Across(0);
		public override float preferredHeight => padding.vertical + Along(1);
	}
	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
		public override float preferredWidth => padding.horizontal + Along(0);
		public override float preferredHeight => padding.vertical + Across(1);
	}
	public class GridLayoutGroup : LayoutGroup
	{
		public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
		public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
		public enum Axis { Horizontal, Vertical }
		public Vector2 cellSize { get; set; } = new Vector2(100, 100);
		public Vector2 spacing { get; set; }
		public Constraint constraint { get; set; }
		public int constraintCount { get; set; } = 2;
		public Corner startCorner { get; set; }
		public Axis startAxis { get; set; }
		int Columns => constraint == Constraint.FixedColumnCount ? constraintCount
			: constraint == Constraint.FixedRowCount ? (Children.Count() + constraintCount - 1) / Math.Max(1, constraintCount)
			: Math.Max(1, (int)((((RectTransform)transform).rect.width - padding.horizontal + spacing.x) / (cellSize.x + spacing.x)));
		int Rows => (Children.Count() + Math.Max(1, Columns) - 1) / Math.Max(1, Columns);
		public override float preferredWidth => padding.horizontal + Columns * cellSize.x + Math.Max(0, Columns - 1) * spacing.x;
		public override float preferredHeight => padding.vertical + Rows * cellSize.y + Math.Max(0, Rows - 1) * spacing.y;
	}
	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode { Unconstrained, MinSize, PreferredSize }
		public FitMode horizontalFit { get; set; }
		public FitMode verticalFit { get; set; }
		public void SetLayoutHorizontal() { }
		public void SetLayoutVertical() { }
	}
	public class AspectRatioFitter : UIBehaviour
	{
		public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
		public AspectMode aspectMode { get; set; }
		public float aspectRatio { get; set; } = 1f;
	}
	public static class LayoutRebuilder
	{
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
		public static void MarkLayoutForRebuild(RectTransform rect) { }
	}
}
