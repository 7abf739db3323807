using UnityEngine;

/// <summary>
/// One quad of wall text: a cell of the digit and word sheet, or a whole text image. Its left and
/// right sides can be clipped away, texture and all.
/// </summary>
[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class WallTextMesh : MonoBehaviour
{
	// WallTextObject casts digits to 0-9 and -1 to 14.
	public enum WallImageType
	{
		Zero, One, Two, Three, Four, Five, Six, Seven, Eight, Nine,
		Days, Hours, Minutes, Seconds, Dash, None, StringText
	}
	
	// 1024 square sheet of 128 cells: cell n holds digit n, 14 the dash, 15 is blank; the words
	// start at column 0 of rows 2 to 5. Without the art the sheet is blank.
	const int c_sheetSize = 1024;
	const int c_cell = 128;
	static Texture2D sheet;
	
	public Mesh mesh;
	
	Texture image;
	float rectX, rectY, rectW, rectH;	// source rectangle in pixels, y from the bottom
	Vector3[] corners = new Vector3[4];	// top left, top right, bottom left, bottom right
	Vector3[] verts = new Vector3[4];
	Vector2[] uvs = new Vector2[4];
	float clipStart = 0.0f;				// visible part of the width, as fractions
	float clipEnd = 1.0f;
	
	public static float MinutesSecondsWidthFac() { return 1.5f; }
	public static float DaysWidthFac() { return 1.25f; }
	
	void Awake()
	{
		mesh = new Mesh();
		GetComponent<MeshFilter>().mesh = mesh;
		renderer.material = new Material(Shader.Find("Unlit/Transparent"));
		mesh.vertices = verts;
		mesh.uv = uvs;
		mesh.triangles = new int[] { 0, 1, 2, 2, 1, 3 };
	}
	
	void OnDestroy()
	{
		if(mesh != null)
			Destroy(mesh);
	}
	
	public void Init(int x, int y, int w, int h)
	{
		if(sheet == null)
		{
			sheet = Resources.Load("WallTextDigits") as Texture2D;
			if(sheet == null)
				sheet = new Texture2D(c_sheetSize, c_sheetSize);
		}
		InitWithImage(sheet, x, y, w, h);
	}
	
	// A width or height of -1 takes the whole texture.
	public void InitWithImage(Texture texture, int x, int y, int w, int h)
	{
		image = texture;
		renderer.material.mainTexture = image;
		rectX = x;
		rectY = y;
		rectW = w < 0 ? image.width : w;
		rectH = h < 0 ? image.height : h;
		Apply();
	}
	
	// StringText keeps the image from InitWithImage; every other type is a sheet cell.
	public void ChangeType(WallImageType type)
	{
		if(type != WallImageType.StringText)
		{
			bool word = type >= WallImageType.Days && type <= WallImageType.Seconds;
			int cell = word ? 16 + 8 * (type - WallImageType.Days) : (int)type;
			rectX = (cell % 8) * c_cell;
			rectY = c_sheetSize - (cell / 8 + 1) * c_cell;
			rectH = c_cell;
			rectW = c_cell;
			if(type == WallImageType.Days)
				rectW *= DaysWidthFac();
			else if(type == WallImageType.Minutes || type == WallImageType.Seconds)
				rectW *= MinutesSecondsWidthFac();
		}
		Apply();
	}
	
	public void SetPosition(Vector3 tl, Vector3 tr, Vector3 bl, Vector3 br)
	{
		corners[0] = tl;
		corners[1] = tr;
		corners[2] = bl;
		corners[3] = br;
		Apply();
	}
	
	// Keeps the right-hand "visible" of "full".
	public void ClipWidthLeft(float visible, float full)
	{
		clipStart = 1.0f - Fraction(visible, full);
		Apply();
	}
	
	// Keeps the left-hand "visible" of "full".
	public void ClipWidthRight(float visible, float full)
	{
		clipEnd = Fraction(visible, full);
		Apply();
	}
	
	static float Fraction(float visible, float full)
	{
		return full > 0.0f ? Mathf.Clamp01(visible / full) : 0.0f;
	}
	
	void Apply()
	{
		if(image == null)
			return;
		
		float end = Mathf.Max(clipStart, clipEnd);
		verts[0] = corners[0] + (corners[1] - corners[0]) * clipStart;
		verts[1] = corners[0] + (corners[1] - corners[0]) * end;
		verts[2] = corners[2] + (corners[3] - corners[2]) * clipStart;
		verts[3] = corners[2] + (corners[3] - corners[2]) * end;
		
		float u0 = (rectX + rectW * clipStart) / image.width;
		float u1 = (rectX + rectW * end) / image.width;
		float v0 = rectY / image.height;
		float v1 = (rectY + rectH) / image.height;
		uvs[0] = new Vector2(u0, v1);
		uvs[1] = new Vector2(u1, v1);
		uvs[2] = new Vector2(u0, v0);
		uvs[3] = new Vector2(u1, v0);
		
		mesh.vertices = verts;
		mesh.uv = uvs;
		mesh.RecalculateBounds();
	}
}
