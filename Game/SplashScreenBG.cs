/*
 * Draws a full-screen gradient background as a six-vertex mesh of two stacked quads placed
 * bgZPosition in front of the main camera. Vertex colours put color1 on the top edge, color2 along
 * the sloped middle line and color3 on the bottom edge. The vertices are recomputed every frame
 * from the camera's pixel size.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
public class SplashScreenBG : MonoBehaviour
{
	public float bgZPosition = 6f;

	public float gradientAngle = 20f;

	public Color color1 = Color.white;

	public Color color2 = Color.white;

	public Color color3 = Color.white;

	private Vector3[] vertices;

	private int[] triangles;

	private Color[] colors;

	private Mesh plane;

	private Camera myCamera;

	private void OnEnable()
	{
		plane = new Mesh();
		plane.name = "plane";
		plane.Clear();
		myCamera = Camera.main;
		vertices = new Vector3[6];
		UpdateMeshVerts();
		// Two quads, one per loop pass, where pass i uses vertices 2i to 2i+3: the top band, then
		// the bottom band. Vertices are assigned before this so the indices are in range.
		triangles = new int[12];
		for (int i = 0; i < triangles.Length / 6; i++)
		{
			int index = i * 6;
			int firstVertex = 2 * i;
			triangles[index++] = firstVertex;
			triangles[index++] = firstVertex + 1;
			triangles[index++] = firstVertex + 2;
			triangles[index++] = firstVertex + 1;
			triangles[index++] = firstVertex + 3;
			triangles[index++] = firstVertex + 2;
		}
		plane.triangles = triangles;
		// The colours are set only here, so changes made in the inspector apply only on the next
		// enable.
		colors = new Color[6];
		colors[0] = color1;
		colors[1] = color1;
		colors[2] = color2;
		colors[3] = color2;
		colors[4] = color3;
		colors[5] = color3;
		plane.colors = colors;
		plane.RecalculateNormals();
		plane.RecalculateBounds();
		base.GetComponent<MeshFilter>().mesh = plane;
	}

	private void OnDisable()
	{
		UnityEngine.Object.Destroy(plane);
	}

	private void Update()
	{
		UpdateMeshVerts();
		plane.RecalculateBounds();
	}

	private void UpdateMeshVerts()
	{
		// rise is the vertical pixel change across the screen width for gradientAngle; at 20
		// degrees on a screen 1000 pixels wide it is about 364 pixels.
		float rise = myCamera.pixelWidth * Mathf.Tan(gradientAngle * Mathf.PI / 180f);
		vertices[0] = myCamera.ScreenToWorldPoint(new Vector3(0f, myCamera.pixelHeight, this.bgZPosition));
		// The top-right corner is raised by rise and the bottom-left corner lowered by it, so the
		// sloped outer edges still cover the screen corners.
		vertices[1] = myCamera.ScreenToWorldPoint(new Vector3(myCamera.pixelWidth, myCamera.pixelHeight + rise, this.bgZPosition));
		// Edge points sit on the mid line shifted by rise, so the bands slope at gradientAngle.
		vertices[2] = myCamera.ScreenToWorldPoint(new Vector3(0f, (myCamera.pixelHeight - rise) / 2f, this.bgZPosition));
		vertices[3] = myCamera.ScreenToWorldPoint(new Vector3(myCamera.pixelWidth, (myCamera.pixelHeight + rise) / 2f, this.bgZPosition));
		vertices[4] = myCamera.ScreenToWorldPoint(new Vector3(0f, -rise, this.bgZPosition));
		vertices[5] = myCamera.ScreenToWorldPoint(new Vector3(myCamera.pixelWidth, 0f, this.bgZPosition));
		plane.vertices = vertices;
	}
}
