// Stand-in for the Unity engine (UnityEngine): MonoBehaviour, coroutines and their yield instructions.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal bool m_Started;

		public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine, null); }
		public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }

		public Coroutine StartCoroutine(string methodName, object value)
		{
			MethodInfo m = Engine.FindMethod(GetType(), methodName, value != null);
			if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			object[] args = m.GetParameters().Length == 1 ? new object[] { value } : null;
			IEnumerator routine;
			try { routine = (IEnumerator)m.Invoke(this, args); }
			catch (Exception e) { Engine.Report(e); return null; }
			return Engine.StartCoroutine(this, routine, methodName);
		}

		/// <summary>
		/// Unity's MonoBehaviour also has StopAllCoroutines and Invoke; this stub only stops
		/// coroutines by name.
		/// </summary>
		public void StopCoroutine(string methodName)
		{
			foreach (Coroutine co in Engine.Coroutines)
				if (co.m_Owner == (object)this && co.m_Name == methodName) co.m_Done = true;
		}
	}

	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour m_Owner;
		internal IEnumerator m_Routine;
		internal string m_Name;
		internal int m_Wait;
		internal float m_Until;
		internal int m_Frame;
		internal bool m_Done;
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float m_Seconds;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }
}
