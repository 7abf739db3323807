// Stand-in for the Unity engine (UnityEngine): meshes, renderers, materials, shaders, textures and text assets; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureFormat { Alpha8 = 1, RGB24 = 3, ARGB32 = 5, PVRTC_RGB4 = 32, ETC_RGB4 = 34 }
	public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
	public enum FilterMode { Point = 0, Bilinear = 1 }

	public sealed class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0];
		Vector3[] m_Normals = new Vector3[0];
		Vector2[] m_Uv = new Vector2[0];
		Vector2[] m_Uv1 = new Vector2[0];
		Color[] m_Colors = new Color[0];
		int[] m_Triangles = new int[0];
		Bounds m_Bounds;
		[NonSerialized] internal MeshFilter m_Owner;

		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

		public Vector3[] vertices { get { return Copy(m_Vertices); } set { m_Vertices = Copy(value); } }
		public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Copy(value); } }
		public Vector2[] uv { get { return Copy(m_Uv); } set { m_Uv = Copy(value); } }
		public Vector2[] uv1 { get { return Copy(m_Uv1); } set { m_Uv1 = Copy(value); } }
		public Color[] colors { get { return Copy(m_Colors); } set { m_Colors = Copy(value); } }
		/// <summary>
		/// Setting triangles leaves bounds unchanged in this stub, while Unity recalculates the
		/// bounding volume whenever a triangle array is assigned.
		/// </summary>
		public int[] triangles { get { return Copy(m_Triangles); } set { m_Triangles = Copy(value); } }
		public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

		public void Clear()
		{
			m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Uv1 = new Vector2[0];
			m_Colors = new Color[0]; m_Triangles = new int[0]; m_Bounds = new Bounds();
		}

		public void RecalculateBounds()
		{
			if (m_Vertices.Length == 0) { m_Bounds = new Bounds(); return; }
			Vector3 lo = m_Vertices[0], hi = lo;
			foreach (Vector3 v in m_Vertices)
			{
				lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
				hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
			}
			m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
		}

		public void RecalculateNormals()
		{
			Vector3[] n = new Vector3[m_Vertices.Length];
			for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
			{
				int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
				Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
				n[a] += f; n[b] += f; n[c] += f;
			}
			for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
			m_Normals = n;
		}
	}

	public sealed class MeshFilter : Component
	{
		Mesh m_Mesh;

		public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }

		// The mesh getter gives this filter its own copy, as Unity does; a new mesh set here becomes its own.
		public Mesh mesh
		{
			get
			{
				if (m_Mesh == null) m_Mesh = new Mesh { m_Owner = this };
				else if ((object)m_Mesh.m_Owner != this)
				{
					Mesh m = (Mesh)m_Mesh.CloneAsset();
					m.m_Name = m_Mesh.m_Name + " Instance";
					m.m_Owner = this;
					m_Mesh = m;
				}
				return m_Mesh;
			}
			set
			{
				if (value != null && (object)value.m_Owner == null) value.m_Owner = this;
				m_Mesh = value;
			}
		}
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		Material[] m_Materials = new Material[1];

		public Material sharedMaterial { get { return m_Materials.Length > 0 ? m_Materials[0] : null; } set { Slot(0, value); } }
		public Material material { get { return Instance(0); } set { Slot(0, value); } }

		public Material[] materials
		{
			get
			{
				for (int i = 0; i < m_Materials.Length; i++) Instance(i);
				return (Material[])m_Materials.Clone();
			}
			set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
		}

		void Slot(int i, Material m)
		{
			if (m_Materials.Length <= i) Array.Resize(ref m_Materials, i + 1);
			m_Materials[i] = m;
		}

		// The material getter clones the shared material once per renderer.
		Material Instance(int i)
		{
			Material m = m_Materials.Length > i ? m_Materials[i] : null;
			if (m == null) m = new Material(Shader.Find("Diffuse")) { m_Owner = this };
			else if ((object)m.m_Owner != this) m = new Material(m) { m_Owner = this, m_Name = m.m_Name + " (Instance)" };
			Slot(i, m);
			return m;
		}
	}

	public class MeshRenderer : Renderer { }

	public sealed class LineRenderer : Renderer
	{
		/// <summary>
		/// SetColors ignores both colors here; in Unity it sets the line's start and end colors.
		/// </summary>
		public void SetColors(Color start, Color end) { }
	}

	public class Material : Object
	{
		[NonSerialized] internal Renderer m_Owner;
		Shader m_Shader;
		int m_Queue = -1;
		readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();

		public Material(Shader shader) { m_Shader = shader; }

		internal Material(Material source)
		{
			m_Name = source.m_Name;
			m_Shader = source.m_Shader;
			m_Queue = source.m_Queue;
			m_Props = new Dictionary<string, object>(source.m_Props);
		}

		internal override Object CloneAsset() { return new Material(this) { m_Name = m_Name + "(Clone)" }; }

		public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
		/// <summary>
		/// With no queue set, this gives 2000 whatever the shader, while Unity falls back to the
		/// queue the shader declares.
		/// </summary>
		public int renderQueue { get { return m_Queue >= 0 ? m_Queue : 2000; } set { m_Queue = value; } }
		public Color color { get { return Get("_Color", Color.white); } set { m_Props["_Color"] = value; } }
		public Texture mainTexture { get { return Get<Texture>("_MainTex", null); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureScale { get { return Get("_MainTex_Scale", Vector2.one); } set { SetTextureScale("_MainTex", value); } }

		T Get<T>(string key, T fallback) { return m_Props.TryGetValue(key, out object v) && v is T t ? t : fallback; }

		/// <summary>
		/// Every property name reports true here; Unity answers whether the material's shader
		/// defines that property.
		/// </summary>
		public bool HasProperty(string propertyName) { return true; }
		public void SetTexture(string propertyName, Texture texture) { m_Props[propertyName] = texture; }
		public void SetFloat(string propertyName, float value) { m_Props[propertyName] = value; }
		public void SetVector(string propertyName, Vector4 vector) { m_Props[propertyName] = vector; }
		public void SetTextureOffset(string propertyName, Vector2 offset) { m_Props[propertyName + "_Offset"] = offset; }
		public void SetTextureScale(string propertyName, Vector2 scale) { m_Props[propertyName + "_Scale"] = scale; }
	}

	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> s_Cache = new Dictionary<string, Shader>();

		public static Shader Find(string name)
		{
			lock (s_Cache)
			{
				// Any name yields a shader here, made on first request and then cached; Unity
				// returns null when no shader of that name exists.
				if (!s_Cache.TryGetValue(name, out Shader s)) s_Cache[name] = s = new Shader { m_Name = name };
				return s;
			}
		}

		internal static void ResetAll() { lock (s_Cache) s_Cache.Clear(); }
	}

	public class Texture : Object
	{
		static int s_NextId;
		[NonSerialized] int m_Id;
		internal int m_Width, m_Height;

		public virtual int width { get { return m_Width; } }
		public virtual int height { get { return m_Height; } }
		public TextureWrapMode wrapMode { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

		public int GetNativeTextureID()
		{
			if (m_Id == 0) m_Id = System.Threading.Interlocked.Increment(ref s_NextId);
			return m_Id;
		}

		internal override Object CloneAsset()
		{
			Texture t = (Texture)base.CloneAsset();
			t.m_Id = 0;
			return t;
		}
	}

	public sealed class Texture2D : Texture
	{
		Color32[] m_Pixels;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			m_Width = width;
			m_Height = height;
			this.format = format;
		}

		public TextureFormat format { get; private set; }

		// Pixels are bottom row first; the store is made on first use.
		internal Color32[] Pixels { get { return m_Pixels ?? (m_Pixels = new Color32[m_Width * m_Height]); } }

		internal override Object CloneAsset()
		{
			Texture2D t = (Texture2D)base.CloneAsset();
			if (m_Pixels != null) t.m_Pixels = (Color32[])m_Pixels.Clone();
			return t;
		}

		int Index(int x, int y)
		{
			if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
			else { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
			return y * m_Width + x;
		}

		public Color GetPixel(int x, int y) { return m_Width == 0 || m_Height == 0 ? new Color() : Pixels[Index(x, y)]; }

		public void SetPixel(int x, int y, Color color)
		{
			if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) Pixels[y * m_Width + x] = color;
		}

		public void SetPixels(Color[] colors)
		{
			Color32[] p = Pixels;
			for (int i = 0; i < p.Length && i < colors.Length; i++) p[i] = colors[i];
		}

		public void SetPixels32(Color32[] colors) { Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length)); }

		/// <summary>
		/// Both Apply overloads do nothing in this stub; Unity uploads the pixel changes to the
		/// GPU, and with makeNoLongerReadable true it frees the CPU copy, which here stays
		/// readable.
		/// </summary>
		public void Apply(bool updateMipmaps) { }
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

		public bool LoadImage(byte[] data)
		{
			Color32[] pixels = Png.Decode(data, out int w, out int h);
			if (pixels == null) return false;
			m_Width = w;
			m_Height = h;
			m_Pixels = pixels;
			// Every decoded image is reported as ARGB32 here, while Unity loads JPG data as RGB24.
			format = TextureFormat.ARGB32;
			return true;
		}

		public byte[] EncodeToPNG() { return Png.Encode(Pixels, m_Width, m_Height); }
	}

	public class TextAsset : Object
	{
		readonly byte[] m_Bytes;

		internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

		public string text { get { return System.Text.Encoding.UTF8.GetString(m_Bytes); } }
		public override string ToString() { return text; }
	}
}
