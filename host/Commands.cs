// Typed commands, one a line, turned into input for the coming frames (screen pixels, origin bottom left):
//   tap x y | drag x1 y1 x2 y2 [frames] | pinch x y d1 d2 [frames] | rotate x y r a1 a2 [frames] | tilt ax ay az (the orientation follows)
//   press <GUI label's beginning [choice]> | type <field's text or slider's label> <text> | back | send <object> <method> [arg] | answer yes|no | close <view> | login [token] | wait N | quit
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Host
{
	public class Commands
	{
		readonly Queue<Action> m_frames = new Queue<Action>();

		public bool Quit;

		public bool Idle
		{
			get { return m_frames.Count == 0; }
		}

		// Sets this frame's input from the queue; call before each EngineHost.Frame.
		public void BeforeFrame()
		{
			if (m_frames.Count > 0)
				m_frames.Dequeue()();
		}

		static float F(string s)
		{
			return float.Parse(s, CultureInfo.InvariantCulture);
		}

		public void Execute(string line)
		{
			string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0 || w[0].StartsWith("#"))
				return;
			try
			{
				Run(w, line.Trim());
			}
			catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
			{
				Console.WriteLine("? " + line.Trim() + " (see host/Commands.cs for the commands)");
			}
		}

		void Run(string[] w, string line)
		{
			int n;
			switch (w[0])
			{
				case "tap":
					Touches(1, 1, t => new[] { new Vector2(F(w[1]), F(w[2])) });
					break;
				case "drag":
					Vector2 a = new Vector2(F(w[1]), F(w[2])), b = new Vector2(F(w[3]), F(w[4]));
					Touches(1, w.Length > 5 ? int.Parse(w[5]) : 10, t => new[] { a + (b - a) * t });
					break;
				case "pinch":
					Vector2 c = new Vector2(F(w[1]), F(w[2]));
					float d1 = F(w[3]), d2 = F(w[4]);
					Touches(2, w.Length > 5 ? int.Parse(w[5]) : 10, t => Pair(c, (d1 + (d2 - d1) * t) / 2f, 0f));
					break;
				case "rotate":
					Vector2 o = new Vector2(F(w[1]), F(w[2]));
					float r = F(w[3]), a1 = F(w[4]), a2 = F(w[5]);
					Touches(2, w.Length > 6 ? int.Parse(w[6]) : 10, t => Pair(o, r, (a1 + (a2 - a1) * t) * Mathf.Deg2Rad));
					break;
				case "tilt":
					Vector3 g = new Vector3(F(w[1]), F(w[2]), F(w[3]));
					m_frames.Enqueue(() => EngineHost.SetMotion(Orientation(g), g));
					break;
				case "press":
					string label = line.Substring(5).Trim().Trim('"');
					if (label.Length == 0)
						throw new FormatException();
					m_frames.Enqueue(() => EngineHost.PressButton(label));
					break;
				case "type":
					string typed = string.Join(" ", w.Skip(1));
					if (w.Length < 3)
						throw new FormatException();
					m_frames.Enqueue(() => EngineHost.TypeText(typed));
					break;
				case "back":
					m_frames.Enqueue(() => { if (!UIBinding.BackKey()) EngineHost.PressKey("escape"); });
					break;
				case "send":
					if (w[2].StartsWith("IAP"))
					{
						Console.WriteLine("? " + w[2] + " comes from the store only");
						break;
					}
					string arg = w.Length > 3 ? string.Join(" ", w.Skip(3)) : string.Empty; // as the device's UnitySendMessage, always a string
					m_frames.Enqueue(() =>
					{
						GameObject go = GameObject.Find(w[1]);
						if (go == null)
							Console.WriteLine("? no object " + w[1]);
						else
							go.SendMessage(w[2], arg);
					});
					break;
				case "answer":
					m_frames.Enqueue(() => { if (!UIBinding.AnswerDialog(w[1] == "yes")) Console.WriteLine("? no dialog open"); });
					break;
				case "close":
					m_frames.Enqueue(() => { if (!UIBinding.CloseWebView(int.Parse(w[1]))) Console.WriteLine("? no web view " + w[1]); });
					break;
				case "login":
					m_frames.Enqueue(() => FacebookUnityPlugin.HostLogin(w.Length > 1 ? w[1] : null, 3600 * 24));
					break;
				case "wait":
					for (n = int.Parse(w[1]); n > 0; n--)
						m_frames.Enqueue(() => { });
					break;
				case "quit":
					Quit = true;
					break;
				default:
					throw new FormatException();
			}
		}

		// The orientation the phone reports for that gravity (Unity's axes: x right, y up, z out of the screen).
		static DeviceOrientation Orientation(Vector3 g)
		{
			float x = Mathf.Abs(g.x), y = Mathf.Abs(g.y), z = Mathf.Abs(g.z);
			if (z > x && z > y)
				return g.z < 0f ? DeviceOrientation.FaceUp : DeviceOrientation.FaceDown;
			if (x > y)
				return g.x < 0f ? DeviceOrientation.LandscapeLeft : DeviceOrientation.LandscapeRight;
			return g.y > 0f ? DeviceOrientation.PortraitUpsideDown : DeviceOrientation.Portrait;
		}

		static Vector2[] Pair(Vector2 centre, float radius, float angle)
		{
			Vector2 d = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
			return new[] { centre - d, centre + d };
		}

		// Fingers down, moved over the given frames, then lifted; one frame without touches after. A web view over the game takes them.
		void Touches(int fingers, int frames, Func<float, Vector2[]> at)
		{
			for (int f = 0; f <= frames; f++)
			{
				TouchPhase phase = f == 0 ? TouchPhase.Began : f == frames ? TouchPhase.Ended : TouchPhase.Moved;
				Vector2[] p = at((float)f / frames);
				m_frames.Enqueue(() => EngineHost.SetTouches(UIBinding.ScreenCovered() ? new Touch[0] : Enumerable.Range(0, fingers)
					.Select(i => new Touch { fingerId = i, position = p[i], phase = phase }).ToArray()));
			}
			m_frames.Enqueue(() => { });
		}
	}
}
