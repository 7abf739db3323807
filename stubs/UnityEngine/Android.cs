// Stand-in for the Unity engine (UnityEngine): AndroidJavaObject/AndroidJavaClass without a JVM; they reach the managed class whose full name is the Java class name.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class AndroidJavaObject
	{
		internal readonly Type m_Type;
		internal readonly object m_Instance;

		public AndroidJavaObject(string className, params object[] args)
		{
			m_Type = FindClass(className);
			m_Instance = Activator.CreateInstance(m_Type, args ?? new object[0]);
		}

		internal AndroidJavaObject(Type type) { m_Type = type; }

		internal static Type FindClass(string className)
		{
			Type t = Search(className);
			if (t == null)
			{
				foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
					try { Assembly.LoadFrom(dll); } catch (Exception) { }
				t = Search(className);
			}
			// Throws a plain Exception carrying the Java-style message, where Unity throws
			// AndroidJavaException.
			if (t == null) throw new Exception("java.lang.ClassNotFoundException: " + className);
			return t;
		}

		static Type Search(string className)
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type t = a.GetType(className, false);
				if (t != null) return t;
			}
			return null;
		}

		object Invoke(string methodName, bool isStatic, object[] args)
		{
			args = args ?? new object[0];
			BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
			MethodInfo m = m_Type.GetMethods(flags).FirstOrDefault(x => x.Name == methodName && Fits(x.GetParameters(), args));
			if (m == null) throw new Exception("java.lang.NoSuchMethodError: " + m_Type.FullName + "." + methodName);
			try { return m.Invoke(isStatic ? null : m_Instance, args); }
			catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
		}

		static bool Fits(ParameterInfo[] ps, object[] args)
		{
			if (ps.Length != args.Length) return false;
			for (int i = 0; i < ps.Length; i++)
				if (args[i] == null ? ps[i].ParameterType.IsValueType : !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
			return true;
		}

		static T As<T>(object r) { return r == null ? default(T) : r is T t ? t : (T)Convert.ChangeType(r, typeof(T)); }

		public T Call<T>(string methodName, params object[] args) { return As<T>(Invoke(methodName, false, args)); }
		public void Call(string methodName, params object[] args) { Invoke(methodName, false, args); }
		public T CallStatic<T>(string methodName, params object[] args) { return As<T>(Invoke(methodName, true, args)); }
		public void CallStatic(string methodName, params object[] args) { Invoke(methodName, true, args); }
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(FindClass(className)) { }
	}

	public static class AndroidJNI
	{
		/// <summary>
		/// Always returns 0 without attaching anything, as there is no Java VM here; Unity attaches
		/// the thread to the VM.
		/// </summary>
		public static int AttachCurrentThread() { return 0; }
	}
}
