// Stand-in for the Unity engine (UnityEngine): Ray, Plane, Bounds, RaycastHit, BoxCollider raycasts and a small Rigidbody angular integrator.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct Ray
	{
		Vector3 m_Origin;
		Vector3 m_Direction;

		public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }

		public Vector3 origin { get { return m_Origin; } }
		public Vector3 direction { get { return m_Direction; } }
		public Vector3 GetPoint(float distance) { return m_Origin + m_Direction * distance; }
	}

	public struct Plane
	{
		Vector3 m_Normal;
		float m_Distance;

		public Plane(Vector3 inNormal, Vector3 inPoint)
		{
			m_Normal = inNormal.normalized;
			m_Distance = -Vector3.Dot(m_Normal, inPoint);
		}

		public Vector3 normal { get { return m_Normal; } }
		public float GetDistanceToPoint(Vector3 inPt) { return Vector3.Dot(m_Normal, inPt) + m_Distance; }

		public bool Raycast(Ray ray, out float enter)
		{
			float vdot = Vector3.Dot(ray.direction, m_Normal);
			float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
			if (Math.Abs(vdot) < 1E-06f) { enter = 0f; return false; }
			enter = ndot / vdot;
			return enter > 0f;
		}
	}

	public struct Bounds
	{
		public Vector3 center;
		public Vector3 size;

		public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
	}

	public struct RaycastHit
	{
		public Vector3 point;
		public float distance;
	}

	public class Collider : Component
	{
		public bool enabled = true;

		/// <summary>
		/// Every collider except BoxCollider misses in this stub, whereas Unity's Collider.Raycast
		/// tests the ray against whatever shape the collider has.
		/// </summary>
		public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = new RaycastHit();
			return false;
		}
	}

	public sealed class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;

		// Ray against the box in the collider's local space (scale included); rays starting inside miss.
		public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = new RaycastHit();
			if (!enabled || m_Dead || !Engine.Live(m_GameObject)) return false;
			Matrix4x4 w2l = transform.worldToLocalMatrix;
			Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
			float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
			for (int i = 0; i < 3; i++)
			{
				float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
				float ci = i == 0 ? center.x : i == 1 ? center.y : center.z, hi = Math.Abs(i == 0 ? size.x : i == 1 ? size.y : size.z) * 0.5f;
				if (Math.Abs(di) < 1E-12f)
				{
					if (oi < ci - hi || oi > ci + hi) return false;
					continue;
				}
				float t1 = (ci - hi - oi) / di, t2 = (ci + hi - oi) / di;
				if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
				if (t1 > tmin) tmin = t1;
				if (t2 < tmax) tmax = t2;
				if (tmin > tmax) return false;
			}
			if (tmin < 0f || tmin > maxDistance) return false;
			hitInfo.point = ray.GetPoint(tmin);
			hitInfo.distance = tmin;
			return true;
		}
	}

	public sealed class Rigidbody : Component
	{
		static readonly List<Rigidbody> s_All = new List<Rigidbody>();

		/// <summary>
		/// These are Unity's defaults but fixed here, whereas Unity lets mass, angularDrag and
		/// maxAngularVelocity be set; this stub also moves a body only by turning it, with no
		/// gravity, linear motion or collisions.
		/// </summary>
		const float mass = 1f, angularDrag = 0.05f, maxAngularVelocity = 7f;
		bool m_Kinematic;
		[NonSerialized] Vector3 m_AngularVelocity;
		[NonSerialized] Vector3 m_Torque;

		internal override void OnAttached() { s_All.Add(this); }
		internal override void OnKilled() { s_All.Remove(this); }
		internal static void ResetAll() { s_All.Clear(); }

		public bool isKinematic
		{
			get { return m_Kinematic; }
			set { m_Kinematic = value; if (value) { m_AngularVelocity = Vector3.zero; m_Torque = Vector3.zero; } }
		}

		public void AddTorque(Vector3 torque) { if (!m_Kinematic) m_Torque += torque; }

		// Principal moments of a solid box (the BoxCollider's world size), or of a unit cube without one.
		Vector3 Inertia()
		{
			BoxCollider box = m_GameObject.GetComponent<BoxCollider>();
			Vector3 s = box != null ? Vector3.Scale(box.size, transform.lossyScale) : Vector3.one;
			float k = mass / 12f;
			return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
		}

		void Step(float dt)
		{
			if (m_Kinematic || !Engine.Live(m_GameObject)) { m_Torque = Vector3.zero; return; }
			Transform t = transform;
			Quaternion q = t.rotation;
			if (m_Torque.sqrMagnitude > 0f)
			{
				Vector3 local = Quaternion.Inverse(q) * m_Torque, i = Inertia();
				Vector3 alpha = new Vector3(i.x > 0f ? local.x / i.x : 0f, i.y > 0f ? local.y / i.y : 0f, i.z > 0f ? local.z / i.z : 0f);
				m_AngularVelocity += (q * alpha) * dt;
				m_Torque = Vector3.zero;
			}
			m_AngularVelocity *= Math.Max(0f, 1f - angularDrag * dt);
			float w = m_AngularVelocity.magnitude;
			if (w > maxAngularVelocity) { m_AngularVelocity *= maxAngularVelocity / w; w = maxAngularVelocity; }
			if (w > 1E-09f) t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, m_AngularVelocity / w) * q;
		}

		internal static void StepAll(float dt)
		{
			foreach (Rigidbody r in s_All.ToArray()) if (!r.m_Dead) r.Step(dt);
		}
	}
}
