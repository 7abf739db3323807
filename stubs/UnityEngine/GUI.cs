// Stand-in for the Unity engine (UnityEngine): GUI and GUILayout draw nothing and hand back their inputs; a Button is pressed when the host presses its label, a TextField takes what the host types into it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

	public class GUIContent
	{
		public string text;
		public GUIContent(string text) { this.text = text; }
	}

	public sealed class GUILayoutOption { }

	public class GUI
	{
		public delegate void WindowFunction(int id);
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
	}

	public class GUILayout
	{
		internal static readonly HashSet<string> s_Pressed = new HashSet<string>();
		internal static readonly Dictionary<string, string> s_Typed = new Dictionary<string, string>();

		public static bool Button(string text, params GUILayoutOption[] options) { return s_Pressed.Contains(Key(text)); }

		// A label is matched without its white space: "Options" presses "\nO  p  t  i  o  n  s\n".
		internal static string Key(string label) { return string.Concat(label.Where(c => !char.IsWhiteSpace(c))); }

		public static void Label(string text, params GUILayoutOption[] options) { }
		public static string TextField(string text, params GUILayoutOption[] options) { string typed; return s_Typed.TryGetValue(Key(text), out typed) ? typed : text; }
		public static string TextArea(string text, params GUILayoutOption[] options) { return text; }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return value; }
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return value; }
		public static int SelectionGrid(int selected, GUIContent[] contents, int xCount, params GUILayoutOption[] options) { return selected; }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }

		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
		{
			func(id);
			return screenRect;
		}
	}
}
