// Stand-in for the Unity engine (UnityEngine): the Transform hierarchy and the Camera's projection.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component
	{
		internal Vector3 m_LocalPosition;
		internal Quaternion m_LocalRotation = Quaternion.identity;
		internal Vector3 m_LocalScale = Vector3.one;
		[NonSerialized] internal Transform m_Parent;
		[NonSerialized] internal List<Transform> m_Children = new List<Transform>();

		public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
		public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value.Normalized(); } }
		public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

		public Vector3 position
		{
			get { return m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition); }
			set { m_LocalPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}

		public Quaternion rotation
		{
			get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
			set { m_LocalRotation = (m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value).Normalized(); }
		}

		internal Vector3 lossyScale { get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); } }

		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 up { get { return rotation * Vector3.up; } }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
				return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
			}
		}

		public Matrix4x4 worldToLocalMatrix
		{
			get
			{
				Matrix4x4 m = Matrix4x4.InverseTRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
				return m_Parent == null ? m : m * m_Parent.worldToLocalMatrix;
			}
		}

		// Keeps the world pose, as Unity 3/4 did.
		public Transform parent
		{
			get { return m_Parent; }
			set
			{
				if ((object)value == m_Parent) return;
				for (Transform t = value; t != null; t = t.m_Parent)
					if (t == (object)this) { Debug.LogError("Setting the parent would create a loop."); return; }
				Vector3 wp = position, ws = lossyScale;
				Quaternion wr = rotation;
				Engine.ChangeTree(m_GameObject, () =>
				{
					if (m_Parent != null) m_Parent.m_Children.Remove(this);
					m_Parent = value;
					if (value != null) value.m_Children.Add(this);
				});
				if (value == null) { m_LocalPosition = wp; m_LocalRotation = wr; m_LocalScale = ws; return; }
				position = wp;
				rotation = wr;
				Vector3 ps = value.lossyScale;
				m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
			}
		}

		static float Div(float a, float b) { return b == 0f ? a : a / b; }

		public Transform GetChild(int index) { return m_Children[index]; }

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 dir = worldPosition - position;
			if (dir.sqrMagnitude > 1E-12f) rotation = Quaternion.LookRotation(dir, worldUp);
		}

		// The obsolete two-argument overload: rotates about a world axis through the object's own position.
		public void RotateAround(Vector3 axis, float angle) { rotation = Quaternion.AngleAxis(angle, axis) * rotation; }
	}

	public sealed class Camera : Behaviour
	{
		static readonly List<Camera> s_All = new List<Camera>();

		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;
		public int cullingMask = -1;

		internal override void OnAttached() { lock (s_All) s_All.Add(this); }
		internal override void OnKilled() { lock (s_All) s_All.Remove(this); }
		internal static void ResetAll() { lock (s_All) s_All.Clear(); }

		public static Camera main
		{
			get
			{
				lock (s_All)
					foreach (Camera c in s_All)
						if (c.m_Enabled && !c.m_Dead && c.m_GameObject.m_Tag == "MainCamera" && Engine.Live(c.m_GameObject)) return c;
				return null;
			}
		}

		// A perspective camera over the whole screen.
		public float aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } }
		/// <summary>
		/// Width and height always come from the whole screen here; Unity's pixelWidth and
		/// pixelHeight follow the camera's viewport rect or its target texture.
		/// </summary>
		public int pixelWidth { get { return Screen.width; } }
		public int pixelHeight { get { return Screen.height; } }

		// Half extents of the view at one unit of depth.
		Vector2 Extent()
		{
			float h = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			return new Vector2(h * aspect, h);
		}

		Vector2 Ndc(Vector3 screen) { return new Vector2(screen.x / pixelWidth * 2f - 1f, screen.y / pixelHeight * 2f - 1f); }

		Vector3 ViewToWorld(Vector3 v) { Transform t = transform; return t.position + t.rotation * v; }

		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector2 n = Ndc(position), e = Extent();
			Transform t = transform;
			Vector3 d = new Vector3(n.x * e.x, n.y * e.y, 1f);
			return new Ray(ViewToWorld(d * nearClipPlane), t.rotation * d);
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			Vector2 n = Ndc(position), e = Extent();
			return ViewToWorld(new Vector3(n.x * e.x * position.z, n.y * e.y * position.z, position.z));
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Transform t = transform;
			Vector3 v = Quaternion.Inverse(t.rotation) * (position - t.position);
			Vector2 e = Extent();
			return new Vector3((v.x / (e.x * v.z) + 1f) * 0.5f * pixelWidth, (v.y / (e.y * v.z) + 1f) * 0.5f * pixelHeight, v.z);
		}
	}
}
