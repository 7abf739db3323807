// Stand-in for the Unity engine (UnityEngine): WWWForm (Unity's urlencoded and multipart bodies) and WWW (a real HTTP GET).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public sealed class WWWForm
	{
		const string BoundaryChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
		static readonly System.Random s_Random = new System.Random();
		readonly List<string> m_Names = new List<string>(), m_Files = new List<string>(), m_Types = new List<string>();
		readonly List<byte[]> m_Data = new List<byte[]>();
		readonly string m_Boundary;
		bool m_Multipart;

		public WWWForm()
		{
			char[] b = new char[40];
			lock (s_Random) for (int i = 0; i < b.Length; i++) b[i] = BoundaryChars[s_Random.Next(BoundaryChars.Length)];
			m_Boundary = new string(b);
		}

		public void AddField(string fieldName, string value)
		{
			m_Names.Add(fieldName);
			m_Files.Add(null);
			m_Data.Add(Encoding.UTF8.GetBytes(value ?? ""));
			m_Types.Add("text/plain; charset=\"utf-8\"");
		}

		public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

		public void AddBinaryData(string fieldName, byte[] contents)
		{
			bool png = contents.Length > 8 && contents[0] == 0x89 && contents[1] == 'P' && contents[2] == 'N' && contents[3] == 'G';
			m_Multipart = true;
			m_Names.Add(fieldName);
			m_Files.Add(fieldName + (png ? ".png" : ".dat"));
			m_Data.Add(contents);
			m_Types.Add(png ? "image/png" : "application/octet-stream");
		}

		public Hashtable headers
		{
			get
			{
				Hashtable h = new Hashtable();
				h["Content-Type"] = m_Multipart ? "multipart/form-data; boundary=\"" + m_Boundary + "\"" : "application/x-www-form-urlencoded";
				return h;
			}
		}

		public byte[] data
		{
			get
			{
				MemoryStream s = new MemoryStream();
				if (m_Multipart)
				{
					for (int i = 0; i < m_Data.Count; i++)
					{
						Write(s, "\r\n--" + m_Boundary + "\r\nContent-Type: " + m_Types[i] + "\r\nContent-disposition: form-data; name=\"" + m_Names[i] + "\"");
						if (m_Files[i] != null) Write(s, "; filename=\"" + m_Files[i] + "\"");
						Write(s, "\r\n\r\n");
						s.Write(m_Data[i], 0, m_Data[i].Length);
					}
					Write(s, "\r\n--" + m_Boundary + "--\r\n");
				}
				else
					for (int i = 0; i < m_Data.Count; i++)
					{
						if (i > 0) s.WriteByte((byte)'&');
						Write(s, WWW.Escape(Encoding.UTF8.GetBytes(m_Names[i])) + "=" + WWW.Escape(m_Data[i]));
					}
				return s.ToArray();
			}
		}

		static void Write(Stream s, string text) { byte[] b = Encoding.UTF8.GetBytes(text); s.Write(b, 0, b.Length); }
	}

	public class WWW : IDisposable
	{
		static readonly HttpClient s_Http = new HttpClient();
		const string Forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
		readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
		volatile bool m_Done;
		string m_Error;
		byte[] m_Bytes;

		public WWW(string url)
		{
			this.url = url;
			Task.Run(() => Fetch(url));
		}

		public string url { get; private set; }
		public bool isDone { get { return m_Done; } }
		public string error { get { return m_Done ? m_Error : null; } }
		public byte[] bytes { get { return m_Done && m_Bytes != null ? m_Bytes : new byte[0]; } }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }

		async Task Fetch(string address)
		{
			try
			{
				Uri uri = new Uri(address);
				using (HttpResponseMessage r = await s_Http.GetAsync(uri, m_Cancel.Token))
				{
					m_Bytes = await r.Content.ReadAsByteArrayAsync();
					if (!r.IsSuccessStatusCode) m_Error = (int)r.StatusCode + " " + r.ReasonPhrase;
				}
			}
			catch (Exception e) { m_Error = e.Message; }
			m_Done = true;
		}

		public void Dispose() { m_Cancel.Cancel(); }

		public static string EscapeURL(string s) { return Escape(Encoding.UTF8.GetBytes(s)); }

		// Form style: space becomes '+', reserved and non-printable bytes become %xx in lower case.
		internal static string Escape(byte[] input)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in input)
			{
				if (b == 32) sb.Append('+');
				else if (b < 32 || b > 126 || Forbidden.IndexOf((char)b) >= 0) sb.Append('%').Append(b.ToString("x2"));
				else sb.Append((char)b);
			}
			return sb.ToString();
		}
	}
}
