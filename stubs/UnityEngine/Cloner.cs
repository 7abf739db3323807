// Stand-in for the Unity engine (UnityEngine): Instantiate, a deep clone of a hierarchy with Unity's serialized-field copy and reference remapping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	internal static class Cloner
	{
		static readonly object Skip = new object();

		internal static Object Instantiate(Object original)
		{
			if ((object)original == null || original.m_Dead) throw new ArgumentException("The Object you want to instantiate is null.");
			if (original is GameObject go) return CloneTree(go, out _);
			if (original is Component c)
			{
				CloneTree(c.m_GameObject, out Dictionary<object, object> map);
				return (Object)map[c];
			}
			return original.CloneAsset();
		}

		static GameObject CloneTree(GameObject src, out Dictionary<object, object> map)
		{
			map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			GameObject root = Make(src, null, map);
			foreach (KeyValuePair<object, object> p in map)
				if (p.Key is Component sc) CopyFields(sc, p.Value, map, 0);
			root.m_Name = src.m_Name + "(Clone)";
			Transform rt = root.m_Transform, st = src.m_Transform;
			rt.m_LocalPosition = st.position;
			rt.m_LocalRotation = st.rotation;
			foreach (KeyValuePair<object, object> p in map)
				if (p.Value is Component dc) dc.OnCloned();
			Engine.ChangeTree(root, () => root.m_Prefab = false);
			return root;
		}

		static GameObject Make(GameObject src, Transform parent, Dictionary<object, object> map)
		{
			GameObject g = new GameObject(src.m_Name);
			if (parent == null) g.m_Prefab = true;
			else { g.m_Transform.m_Parent = parent; parent.m_Children.Add(g.m_Transform); }
			g.m_ActiveSelf = src.m_ActiveSelf;
			g.m_Tag = src.m_Tag;
			map[src] = g;
			map[src.m_Transform] = g.m_Transform;
			foreach (Component c in src.m_Components)
			{
				if (c is Transform || c.m_Dead) continue;
				Component d = (Component)Activator.CreateInstance(c.GetType(), true);
				g.Attach(d);
				map[c] = d;
			}
			foreach (Transform child in src.m_Transform.m_Children) Make(child.m_GameObject, g.m_Transform, map);
			return g;
		}

		// Engine types copy every field not marked [NonSerialized]; game types copy what Unity serializes.
		static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
		{
			for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
					// Non-public fields of game types are never copied here, even those marked
					// [SerializeField], which Unity does serialize and copy.
					if (f.DeclaringType.Assembly != typeof(Object).Assembly && !f.IsPublic) continue;
					object v = Convert(f.GetValue(src), map, depth);
					if (v != Skip) f.SetValue(dst, v);
				}
		}

		static object Convert(object v, Dictionary<object, object> map, int depth)
		{
			if (v == null) return null;
			if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
			Type t = v.GetType();
			if (t.IsValueType || v is string) return v;
			if (v is Delegate || depth > 7) return Skip;
			if (v is Array a)
			{
				if (a.Rank != 1) return Skip;
				Array r = Array.CreateInstance(t.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++)
				{
					object e = Convert(a.GetValue(i), map, depth + 1);
					if (e != Skip) r.SetValue(e, i);
				}
				return r;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList r = (IList)Activator.CreateInstance(t);
				foreach (object e in (IList)v)
				{
					object c = Convert(e, map, depth + 1);
					r.Add(c == Skip ? null : c);
				}
				return r;
			}
			if ((t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsGenericType && (t.Namespace == null || !t.Namespace.StartsWith("System")))
			{
				object r = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
					? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
				CopyFields(v, r, map, depth + 1);
				return r;
			}
			return Skip;
		}
	}
}
