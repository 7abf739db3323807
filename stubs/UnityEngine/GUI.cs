// Stand-in for the Unity engine (UnityEngine): GUI and GUILayout draw nothing and hand back their inputs, but for what the host
// gives them: a Button is pressed and a Toggle flips when the host presses its label, a SelectionGrid takes the choice pressed after
// the label before it, a TextField takes what the host types after its text, a HorizontalSlider the value typed after the label before it.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
	public enum ScaleMode { StretchToFill = 0 }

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
		internal static readonly List<string> s_Pressed = new List<string>();
		internal static readonly List<string> s_Typed = new List<string>();
		static string s_Last = string.Empty; // the label or toggle drawn last, which names the grid or slider after it

		public static bool Button(string text, params GUILayoutOption[] options) { return s_Pressed.Any(p => Key(text).StartsWith(Key(p))); }

		// A label is matched by its beginning, without white space: "Options" presses "\nO  p  t  i  o  n  s\n".
		internal static string Key(string label) { return string.Concat(label.Where(c => !char.IsWhiteSpace(c))); }

		// What the host gave after the most of its words that begin the name ("PURCHASE OPTION 3" for the field "PURCHASE OPTION": "3"), or null.
		static string After(List<string> given, string name)
		{
			foreach (string line in given)
			{
				string[] w = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
				for (int n = w.Length - 1; n > 0; n--)
					if (Key(name).StartsWith(Key(string.Join(" ", w, 0, n))))
						return string.Join(" ", w, n, w.Length - n);
			}
			return null;
		}

		public static void Label(string text, params GUILayoutOption[] options) { s_Last = text; }
		public static string TextField(string text, params GUILayoutOption[] options) { return After(s_Typed, text) ?? text; }
		public static string TextArea(string text, params GUILayoutOption[] options) { return text; }

		public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
		{
			s_Last = text;
			return Button(text) ? !value : value;
		}

		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
		{
			float typed;
			return float.TryParse(After(s_Typed, s_Last), NumberStyles.Float, CultureInfo.InvariantCulture, out typed) ? Mathf.Clamp(typed, leftValue, rightValue) : value;
		}

		public static int SelectionGrid(int selected, GUIContent[] contents, int xCount, params GUILayoutOption[] options)
		{
			string choice = After(s_Pressed, s_Last);
			int i = choice == null ? -1 : System.Array.FindIndex(contents, c => Key(c.text).StartsWith(Key(choice)));
			return i < 0 ? selected : i;
		}

		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }

		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
		{
			func(id);
			return screenRect;
		}
	}
}
