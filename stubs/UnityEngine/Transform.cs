// Stand-in for the Unity engine: Transform and RectTransform — the hierarchy, local and world position,
// rotation and scale composed through the parents, and the UI rect maths (anchors, pivot, sizeDelta).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Imitates Unity's Transform and RectTransform. Each transform keeps a local position,
	/// rotation and scale and a parent link, and world values are composed up the parent chain by
	/// recursion. SetParent recomputes the local values so the world ones stay, and asks the engine
	/// to activate or deactivate the GameObject when its effective activity changes. RectTransform
	/// derives its local position and rect from anchors, pivot and sizeDelta against the parent's
	/// rect, and a parentless canvas that is not world-space takes its size, centre and scale from
	/// the screen.
	/// </summary>
	public enum Space { World, Self }

	public class Transform : Component, IEnumerable
	{
		internal Transform m_parent;
		internal List<Transform> m_children = new List<Transform>();
		internal Vector3 m_localPosition;
		internal Quaternion m_localRotation = Quaternion.identity;
		internal Vector3 m_localScale = Vector3.one;

		// ---- hierarchy ----
		public Transform parent { get => m_parent; set => SetParent(value, true); }
		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == m_parent) return;
			for (var t = p; t != null; t = t.m_parent) if (t == this) return;
			Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
			var go = gameObject;
			bool was = go.activeInHierarchy;
			bool will = go.activeSelf && !go.m_asset && (p == null || p.gameObject.activeInHierarchy);
			if (was && !will) Engine.Deactivate(go);
			m_parent?.m_children.Remove(this);
			m_parent = p;
			p?.m_children.Add(this);
			if (worldPositionStays)
			{
				position = pos; rotation = rot;
				var ps = p == null ? Vector3.one : p.lossyScale;
				localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
			}
			if (!was && will) Engine.Activate(go);
		}
		static float Div(float a, float b) => b == 0f ? a : a / b;
		public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
		public int childCount => m_children.Count;
		public Transform GetChild(int index) => m_children[index];
		public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
		public Transform Find(string path)
		{
			var t = this;
			foreach (var part in path.Split('/'))
			{
				t = t.m_children.FirstOrDefault(c => c.name == part);
				if (t == null) return null;
			}
			return t;
		}
		public Transform FindChild(string path) => Find(path);
		List<Transform> Siblings => m_parent != null ? m_parent.m_children : null;
		/// <summary>
		/// On a transform without a parent this stub does nothing, whereas Unity reorders root
		/// objects within their scene.
		/// </summary>
		public void SetSiblingIndex(int index)
		{
			var s = Siblings; if (s == null) return;
			s.Remove(this); s.Insert(Mathf.Clamp(index, 0, s.Count), this);
		}
		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

		// ---- local and world ----
		public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
		public virtual Vector3 localScale { get => m_localScale; set => m_localScale = value; }
		public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
		public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }
		public Vector3 position
		{
			get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
			set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
		}
		public Quaternion rotation
		{
			get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
			set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 up => rotation * Vector3.up;
		public Vector3 right => rotation * Vector3.right;

		public Vector3 TransformPoint(Vector3 p)
		{
			var v = localPosition + m_localRotation * Vector3.Scale(localScale, p);
			return m_parent == null ? v : m_parent.TransformPoint(v);
		}
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			if (m_parent != null) p = m_parent.InverseTransformPoint(p);
			var v = Quaternion.Inverse(m_localRotation) * (p - localPosition);
			var s = localScale;
			return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
		}

		public void Translate(Vector3 v, Space space = Space.Self) => position += space == Space.Self ? rotation * v : v;
		public void Translate(float x, float y, float z, Space space = Space.Self) => Translate(new Vector3(x, y, z), space);
		public void Rotate(Vector3 euler, Space space = Space.Self)
		{
			var q = Quaternion.Euler(euler);
			if (space == Space.Self) m_localRotation = m_localRotation * q;
			else rotation = q * rotation;
		}
		public void Rotate(float x, float y, float z, Space space = Space.Self) => Rotate(new Vector3(x, y, z), space);
		public void LookAt(Transform target) => LookAt(target.position);
		public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d); }
	}

	/// <summary>Every GameObject of this stand-in carries a RectTransform (a plain Transform for 3D use:
	/// with the default centred anchors and pivot, anchoredPosition is the local position).</summary>
	public sealed class RectTransform : Transform
	{
		Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
		Vector2 m_sizeDelta = new Vector2(100f, 100f), m_anchoredPosition;

		public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
		public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
		public Vector2 pivot { get => m_pivot; set => m_pivot = value; }

		/// <summary>A screen-space root canvas is sized to the screen divided by its scale factor.</summary>
		Canvas DrivingCanvas()
		{
			if (m_parent != null || m_gameObject == null) return null;
			var c = m_gameObject.GetComponent<Canvas>();
			return c != null && c.renderMode != RenderMode.WorldSpace ? c : null;
		}
		public Vector2 sizeDelta
		{
			get { var c = DrivingCanvas(); return c != null ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : m_sizeDelta; }
			set => m_sizeDelta = value;
		}
		public Vector2 anchoredPosition
		{
			get { var c = DrivingCanvas(); return c != null ? new Vector2(Screen.width, Screen.height) / 2f : m_anchoredPosition; }
			set => m_anchoredPosition = value;
		}
		public Vector3 anchoredPosition3D
		{
			get => new Vector3(anchoredPosition.x, anchoredPosition.y, m_localPosition.z);
			set { m_anchoredPosition = value; m_localPosition.z = value.z; }
		}
		Rect ParentRect => m_parent is RectTransform p ? p.rect : Rect.zero;
		Vector2 AnchorReference()
		{
			var p = ParentRect;
			return p.min + Vector2.Scale(p.size, m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot));
		}
		public override Vector3 localPosition
		{
			get { var a = anchoredPosition + AnchorReference(); return new Vector3(a.x, a.y, m_localPosition.z); }
			set { m_anchoredPosition = (Vector2)value - AnchorReference(); m_localPosition.z = value.z; }
		}
		public override Vector3 localScale
		{
			get { var c = DrivingCanvas(); return c != null ? Vector3.one * c.scaleFactor : m_localScale; }
			set => m_localScale = value;
		}
		public Rect rect
		{
			get
			{
				var p = ParentRect; var sd = sizeDelta;
				float w = sd.x + (m_anchorMax.x - m_anchorMin.x) * p.width, h = sd.y + (m_anchorMax.y - m_anchorMin.y) * p.height;
				return new Rect(-m_pivot.x * w, -m_pivot.y * h, w, h);
			}
		}
		public Vector2 offsetMin
		{
			get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
			set { var o = value - offsetMin; sizeDelta -= o; anchoredPosition += Vector2.Scale(o, Vector2.one - pivot); }
		}
		public Vector2 offsetMax
		{
			get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
			set { var o = value - offsetMax; sizeDelta += o; anchoredPosition += Vector2.Scale(o, pivot); }
		}
		public void GetLocalCorners(Vector3[] corners)
		{
			var r = rect;
			corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
			corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
		}
		public void GetWorldCorners(Vector3[] corners)
		{
			GetLocalCorners(corners);
			for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
		}
	}
}
