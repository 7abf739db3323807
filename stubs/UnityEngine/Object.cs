// Stand-in for the Unity engine (UnityEngine): Object (fake null, deferred Destroy, Instantiate), Component, Behaviour, GameObject and attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		[NonSerialized] internal string m_Name = "";
		[NonSerialized] internal bool m_Dead;
		[NonSerialized] internal bool m_Doomed;

		public string name
		{
			get { return this is Component c && c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name; }
			set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_Name = value; else m_Name = value; }
		}

		public static void Destroy(Object obj) { Engine.Destroy(obj); }
		public static void DestroyImmediate(Object obj) { if ((object)obj != null) Engine.DestroyNow(obj); }
		public static Object Instantiate(Object original) { return Cloner.Instantiate(original); }
		/// <summary>
		/// Empty here, whereas Unity marks the object to survive a scene load.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }

		internal virtual Object CloneAsset()
		{
			Object o = (Object)MemberwiseClone();
			o.m_Dead = o.m_Doomed = false;
			o.m_Name = m_Name + "(Clone)";
			return o;
		}

		internal virtual void OnKilled() { }

		static bool Same(Object x, Object y)
		{
			bool xn = (object)x == null, yn = (object)y == null;
			if (xn && yn) return true;
			if (yn) return x.m_Dead;
			if (xn) return y.m_Dead;
			return ReferenceEquals(x, y);
		}

		public static bool operator ==(Object x, Object y) { return Same(x, y); }
		public static bool operator !=(Object x, Object y) { return !Same(x, y); }
		public static implicit operator bool(Object exists) { return (object)exists != null && !exists.m_Dead; }

		public override bool Equals(object other)
		{
			if (other != null && !(other is Object)) return false;
			return Same(this, other as Object);
		}
		public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
		public override string ToString() { return name + " (" + GetType().FullName + ")"; }
	}

	public class Component : Object
	{
		[NonSerialized] internal GameObject m_GameObject;
		[NonSerialized] internal bool m_Awoken;

		public GameObject gameObject { get { return m_GameObject; } }
		public Transform transform { get { return m_GameObject.m_Transform; } }
		public Renderer renderer { get { return m_GameObject.GetComponent<Renderer>(); } }
		public Rigidbody rigidbody { get { return m_GameObject.GetComponent<Rigidbody>(); } }
		public Collider collider { get { return m_GameObject.GetComponent<Collider>(); } }
		public AudioSource audio { get { return m_GameObject.GetComponent<AudioSource>(); } }

		public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
		public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(); }

		internal virtual void OnAttached() { }
		internal virtual void OnCloned() { }
	}

	public class Behaviour : Component
	{
		internal bool m_Enabled = true;
		[NonSerialized] internal bool m_OnEnabled;

		public bool enabled
		{
			get { return m_Enabled; }
			set
			{
				if (m_Enabled == value) return;
				m_Enabled = value;
				if (m_Awoken && !m_Dead && Engine.Live(m_GameObject))
				{
					if (value) Engine.Enable(this);
					else Engine.Disable(this);
				}
			}
		}
	}

	public sealed class GameObject : Object
	{
		[NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
		[NonSerialized] internal Transform m_Transform;
		[NonSerialized] internal bool m_ActiveSelf = true;
		[NonSerialized] internal bool m_Prefab;
		[NonSerialized] internal string m_Tag = "Untagged";

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			m_Name = name;
			m_Transform = new Transform();
			Attach(m_Transform);
			m_Transform.m_Awoken = true;
			Engine.GameObjects.Add(this);
		}

		public Transform transform { get { return m_Transform; } }
		public Renderer renderer { get { return GetComponent<Renderer>(); } }
		/// <summary>
		/// Any string is taken here, and null becomes "Untagged"; Unity rejects a tag that is not
		/// defined in the project.
		/// </summary>
		public string tag { get { return m_Tag; } set { m_Tag = value ?? "Untagged"; } }

		internal bool ActiveChain()
		{
			for (Transform t = m_Transform; t != null; t = t.m_Parent)
				if (!t.m_GameObject.m_ActiveSelf) return false;
			return true;
		}

		internal bool IsAsset
		{
			get
			{
				Transform t = m_Transform;
				while (t.m_Parent != null) t = t.m_Parent;
				return t.m_GameObject.m_Prefab;
			}
		}

		internal void Attach(Component c)
		{
			c.m_GameObject = this;
			m_Components.Add(c);
			c.OnAttached();
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type componentType)
		{
			if (componentType == typeof(Transform)) return m_Transform;
			foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
					if (t != null && GetComponent(t) == null)
						AddComponent(t == typeof(Renderer) ? typeof(MeshRenderer) : t == typeof(Collider) ? typeof(BoxCollider) : t);
			Component c = (Component)Activator.CreateInstance(componentType, true);
			Attach(c);
			if (Engine.Live(this)) Engine.Awaken(c);
			return c;
		}

		internal Component GetComponent(Type type)
		{
			foreach (Component c in m_Components)
				if (!c.m_Dead && type.IsInstanceOfType(c)) return c;
			return null;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in m_Components)
				if (!c.m_Dead && c is T t) return t;
			return default(T);
		}

		public T GetComponentInChildren<T>()
		{
			List<T> found = new List<T>();
			Collect(this, found, true);
			return found.Count > 0 ? found[0] : default(T);
		}

		public T[] GetComponentsInChildren<T>()
		{
			List<T> found = new List<T>();
			Collect(this, found, false);
			return found.ToArray();
		}

		static void Collect<T>(GameObject go, List<T> found, bool first)
		{
			if (!go.ActiveChain()) return;
			foreach (Component c in go.m_Components)
				if (!c.m_Dead && c is T t) { found.Add(t); if (first) return; }
			foreach (Transform child in go.m_Transform.m_Children)
			{
				Collect(child.m_GameObject, found, first);
				if (first && found.Count > 0) return;
			}
		}

		public void SetActive(bool value)
		{
			if (m_ActiveSelf != value) Engine.ChangeTree(this, () => m_ActiveSelf = value);
		}

		public void SetActiveRecursively(bool state)
		{
			Engine.ChangeTree(this, () => { foreach (GameObject g in Engine.Tree(this)) g.m_ActiveSelf = state; });
		}


		public void SendMessage(string methodName, object value)
		{
			bool received = false;
			if (Engine.Live(this))
				foreach (Component c in m_Components.ToArray())
					if (c is MonoBehaviour mb && !mb.m_Dead && Engine.Call(mb, methodName, value)) received = true;
			if (!received) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		public static GameObject Find(string name)
		{
			foreach (GameObject g in Engine.GameObjects)
				if (!g.m_Dead && g.m_Name == name && Engine.Live(g)) return g;
			return null;
		}

		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			List<GameObject> list = new List<GameObject>();
			foreach (GameObject g in Engine.GameObjects)
				if (!g.m_Dead && g.m_Tag == tag && Engine.Live(g)) list.Add(g);
			return list.ToArray();
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0;
		public Type m_Type1;
		public Type m_Type2;

		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute { }
}
