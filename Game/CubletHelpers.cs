using UnityEngine;

/// <summary>
/// Triangles and starting normals for the cubelet mesh: 12 vertices per cubelet in the layout of
/// the native cpBuildMesh (b+0..3 top quad, b+4..7 upper side ring, b+8..11 lower side ring).
/// </summary>
public static class CubletHelpers
{
	private const int vertsPerCube = 12;
	private const int indicesPerCube = 30;
	private static readonly Vector3[] cornerNormals =
	{
		new Vector3(1, -1, 0).normalized, new Vector3(1, 1, 0).normalized,
		new Vector3(-1, 1, 0).normalized, new Vector3(-1, -1, 0).normalized
	};

	public static void SetupAndAsignIndices(Mesh mesh, int maxCubes)
	{
		int[] indices = new int[maxCubes * indicesPerCube];
		int n = 0;
		for (int cube = 0; cube < maxCubes; cube++)
		{
			int b = cube * vertsPerCube;
			indices[n++] = b; indices[n++] = b + 1; indices[n++] = b + 2;
			indices[n++] = b; indices[n++] = b + 2; indices[n++] = b + 3;
			// Each side joins corner k and the next corner of the upper and lower rings.
			for (int k = 0; k < 4; k++)
			{
				int k1 = (k + 1) & 3;
				indices[n++] = b + 4 + k; indices[n++] = b + 8 + k; indices[n++] = b + 8 + k1;
				indices[n++] = b + 4 + k; indices[n++] = b + 8 + k1; indices[n++] = b + 4 + k1;
			}
		}
		mesh.triangles = indices;
	}

	public static void SetupAndAsignNormals(Mesh mesh, out Vector3[] normals, int numVerts, int maxCubes)
	{
		normals = new Vector3[numVerts];
		for (int v = 0; v < maxCubes * vertsPerCube && v < numVerts; v++)
		{
			int i = v % vertsPerCube;
			normals[v] = i < 4 ? Vector3.forward : cornerNormals[i & 3];
		}
		mesh.normals = normals;
	}
}
