// Stand-in for the Unity engine (UnityEngine): the scene registry, lifecycle messages, coroutine scheduler and frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Engine
	{
		internal static readonly List<GameObject> GameObjects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
		static readonly List<Object> s_DestroyQueue = new List<Object>();
		static readonly Dictionary<(Type, string, bool), MethodInfo> s_Methods = new Dictionary<(Type, string, bool), MethodInfo>();
		static double s_FixedTime;

		internal static bool Live(GameObject go)
		{
			return (object)go != null && !go.m_Dead && go.ActiveChain() && !go.IsAsset;
		}

		internal static List<GameObject> Tree(GameObject root)
		{
			List<GameObject> list = new List<GameObject>();
			AddTree(root, list);
			return list;
		}

		static void AddTree(GameObject go, List<GameObject> list)
		{
			list.Add(go);
			foreach (Transform t in go.m_Transform.m_Children) AddTree(t.m_GameObject, list);
		}

		// Applies a change to a hierarchy and sends the messages for every object whose liveness it changed.
		internal static void ChangeTree(GameObject root, Action change)
		{
			List<GameObject> tree = Tree(root);
			bool[] before = new bool[tree.Count];
			for (int i = 0; i < tree.Count; i++) before[i] = Live(tree[i]);
			change();
			for (int i = 0; i < tree.Count; i++)
				if (Live(tree[i]) != before[i]) ApplyLive(tree[i], !before[i]);
		}

		static void ApplyLive(GameObject go, bool live)
		{
			foreach (Component c in go.m_Components.ToArray())
			{
				if (c.m_Dead) continue;
				if (live)
				{
					if (Live(go)) Awaken(c);
				}
				else if (c is Behaviour b)
				{
					Disable(b);
					if (b is MonoBehaviour mb) StopAll(mb);
				}
			}
		}

		internal static void Awaken(Component c)
		{
			if (!c.m_Awoken)
			{
				c.m_Awoken = true;
				if (c is MonoBehaviour mb)
				{
					Behaviours.Add(mb);
					Call(mb, "Awake", null);
					if (c.m_Dead || !Live(c.m_GameObject)) return;
				}
			}
			if (c is Behaviour b && b.m_Enabled) Enable(b);
		}

		internal static void Enable(Behaviour b)
		{
			if (b.m_OnEnabled) return;
			b.m_OnEnabled = true;
			if (b is MonoBehaviour mb) Call(mb, "OnEnable", null);
		}

		internal static void Disable(Behaviour b)
		{
			if (!b.m_OnEnabled) return;
			b.m_OnEnabled = false;
			if (b is MonoBehaviour mb) Call(mb, "OnDisable", null);
		}

		// Messages: any visibility, the most derived declaration, with no parameter or one.
		internal static MethodInfo FindMethod(Type type, string name, bool withArg)
		{
			lock (s_Methods)
			{
				if (s_Methods.TryGetValue((type, name, withArg), out MethodInfo found)) return found;
				MethodInfo none = null, one = null;
				for (Type t = type; t != null && t != typeof(MonoBehaviour) && (none == null || one == null); t = t.BaseType)
					foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (m.Name != name || m.IsGenericMethodDefinition) continue;
						int n = m.GetParameters().Length;
						if (n == 0 && none == null) none = m;
						else if (n == 1 && one == null) one = m;
					}
				found = withArg ? one ?? none : none;
				s_Methods[(type, name, withArg)] = found;
				return found;
			}
		}

		internal static bool Call(MonoBehaviour mb, string name, object value)
		{
			MethodInfo m = FindMethod(mb.GetType(), name, value != null);
			if (m == null) return false;
			try
			{
				object r = m.Invoke(mb, m.GetParameters().Length == 1 ? new object[] { value } : null);
				if (r is IEnumerator e) StartCoroutine(mb, e, null);
			}
			catch (Exception e) { Report(e); }
			return true;
		}

		internal static void Report(Exception e)
		{
			if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
			Debug.Write("Exception", e.ToString());
		}

		internal static void SendToAll(string name, object value)
		{
			foreach (MonoBehaviour mb in Behaviours.ToArray())
				if (!mb.m_Dead && Live(mb.m_GameObject)) Call(mb, name, value);
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string name)
		{
			if (routine == null) return null;
			if (owner.m_Dead || !Live(owner.m_GameObject))
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			Coroutine co = new Coroutine { m_Owner = owner, m_Routine = routine, m_Name = name };
			Coroutines.Add(co);
			Step(co);
			return co;
		}

		static void Step(Coroutine co)
		{
			bool more;
			try { more = co.m_Routine.MoveNext(); }
			catch (Exception e) { co.m_Done = true; Report(e); return; }
			if (!more) { co.m_Done = true; return; }
			object y = co.m_Routine.Current;
			co.m_Frame = Time.frameCount;
			if (y is WaitForSeconds w) { co.m_Wait = 1; co.m_Until = Time.time + w.m_Seconds; }
			else co.m_Wait = y is WaitForEndOfFrame ? 2 : 0;
		}

		static void Resume(bool endOfFrame)
		{
			foreach (Coroutine co in Coroutines.ToArray())
			{
				if (co.m_Done) continue;
				bool due = endOfFrame ? co.m_Wait == 2
					: co.m_Frame < Time.frameCount && (co.m_Wait == 0 || (co.m_Wait == 1 && Time.time >= co.m_Until));
				if (due) Step(co);
			}
		}

		static void StopAll(MonoBehaviour mb)
		{
			foreach (Coroutine co in Coroutines)
				if (co.m_Owner == (object)mb) co.m_Done = true;
		}

		internal static void Destroy(Object o)
		{
			if ((object)o == null || o.m_Dead || o.m_Doomed) return;
			o.m_Doomed = true;
			s_DestroyQueue.Add(o);
		}

		internal static void FlushDestroys()
		{
			while (s_DestroyQueue.Count > 0)
			{
				Object[] list = s_DestroyQueue.ToArray();
				s_DestroyQueue.Clear();
				foreach (Object o in list) DestroyNow(o);
			}
			GameObjects.RemoveAll(g => g.m_Dead);
			Behaviours.RemoveAll(b => b.m_Dead);
			Coroutines.RemoveAll(c => c.m_Done);
		}

		internal static void DestroyNow(Object o)
		{
			if (o.m_Dead) return;
			if (o is GameObject go)
			{
				List<GameObject> tree = Tree(go);
				foreach (GameObject g in tree)
					foreach (Component c in g.m_Components.ToArray())
						if (c is Behaviour b) { Disable(b); if (b is MonoBehaviour mb) StopAll(mb); }
				foreach (GameObject g in tree)
					foreach (Component c in g.m_Components.ToArray())
						if (c is MonoBehaviour mb && mb.m_Awoken) Call(mb, "OnDestroy", null);
				foreach (GameObject g in tree)
				{
					foreach (Component c in g.m_Components) { c.m_Dead = true; c.OnKilled(); }
					g.m_Dead = true;
				}
				Transform p = go.m_Transform.m_Parent;
				if (p != null) { p.m_Children.Remove(go.m_Transform); go.m_Transform.m_Parent = null; }
			}
			else if (o is Component c)
			{
				if (c is Transform) { o.m_Doomed = false; Debug.LogError("Destroying the Transform component is not allowed."); return; }
				if (c is Behaviour b) { Disable(b); if (b is MonoBehaviour mb) StopAll(mb); }
				if (c is MonoBehaviour m && m.m_Awoken) Call(m, "OnDestroy", null);
				c.m_GameObject.m_Components.Remove(c);
				c.m_Dead = true;
				c.OnKilled();
			}
			else
			{
				o.m_Dead = true;
				o.OnKilled();
			}
		}

		static void Each(string message)
		{
			foreach (MonoBehaviour mb in Behaviours.ToArray())
				if (mb.m_OnEnabled && mb.m_Started && !mb.m_Dead) Call(mb, message, null);
		}

		internal static void Frame(float dt)
		{
			Time.Advance(dt);
			bool started;
			do
			{
				started = false;
				foreach (MonoBehaviour mb in Behaviours.ToArray())
					if (mb.m_OnEnabled && !mb.m_Started && !mb.m_Dead)
					{
						mb.m_Started = started = true;
						Call(mb, "Start", null);
					}
			} while (started);
			// Unlike Unity, nothing like Time.maximumDeltaTime caps this loop, so a long frame
			// runs every fixed step it covers.
			while (s_FixedTime + Time.fixedDeltaTime <= Time.s_Time)
			{
				s_FixedTime += Time.fixedDeltaTime;
				// Only the rigidbodies advance on each fixed step; no FixedUpdate message is sent,
				// whereas Unity calls FixedUpdate on enabled behaviours every step.
				Rigidbody.StepAll(Time.fixedDeltaTime);
			}
			Each("Update");
			Resume(false);
			Each("LateUpdate");
			// OnGUI runs once per frame here; Unity calls it once per GUI event, which means at
			// least a layout and a repaint pass each frame.
			Each("OnGUI");
			Resume(true);
			FlushDestroys();
			Input.EndFrame();
		}

		internal static void Reset()
		{
			foreach (GameObject g in GameObjects.ToArray())
				if (!g.m_Dead && g.m_Transform.m_Parent == null) Destroy(g);
			FlushDestroys();
			GameObjects.Clear();
			Behaviours.Clear();
			Coroutines.Clear();
			s_FixedTime = 0;
		}
	}
}
