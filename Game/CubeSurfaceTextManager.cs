/*
 * Init creates the plane pool and one text-quad tree per face. Each LateUpdate computes the
 * visible position, stores the view direction and has each tree display its visible quads. The
 * quads ask GetTextObject for labels, which are cached per face, layer, orientation and sub-band,
 * and each line's texture is made on first use. viewDir is shared state: LateUpdate sets it before
 * the trees run, and every GetTextObject call reads it.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The labels on the cube faces: one CubeTextQuad tree per face, whose text planes are rented from
/// a pool. Each band of a layer shows one of the server's lines.
/// </summary>
public class CubeSurfaceTextManager : MonoBehaviour {
	public float ZoomDistLevel0Optimal4096Cube = 60.0f;
	public int DefaultLayers = 2;
	public int MaxLayers = 6;
	public float CurrentMaxIntensity = 0.5f;
	public float MaxIntensityChangePerSecond = 1.0f;
	
	const int c_fontSize = 32;
	const float c_distanceFromEdge = 0.1f;
	static readonly QuadTextDefaults defaults = new QuadTextDefaults(QuadTextDirection.FORWARD, PositionSide.TOP);
	
	ViewData viewData;
	CubeTextQuad[] roots;
	Pool<GameObject> planePool;
	List<string> strings = new List<string>();
	KeyValuePair<Texture, Vector2>[] textures = new KeyValuePair<Texture, Vector2>[0];
	Dictionary<int, SurfaceString> surfaceStrings = new Dictionary<int, SurfaceString>();
	CubeFaceVisiblePosition.ViewDirection viewDir;
	bool surfaceTextEnabled = true;
	
	public bool SurfaceTextEnabled {
		get { return surfaceTextEnabled; }
		set {
			// Turning text off frees the text objects; turning it back on rebuilds nothing here,
			// and LateUpdate simply starts displaying again.
			surfaceTextEnabled = value;
			if(!value) {
				FreeAll();
			}
		}
	}
	
	public static QuadTextDefaults GetQuadTextDefaults(QuadText.QuadTextOrientation orientation, CubeFace face) {
		// Returns the same defaults for every orientation and face; both arguments are unused.
		return defaults;
	}
	
	public void Init(CubeDataManager cubeDataManager, ViewData viewData) {
		this.viewData = viewData;
		planePool = new Pool<GameObject>(CreatePlane, (plane) => Destroy(plane));
		OnSizeChanged(cubeDataManager);
	}
	
	// The quads read CubeDataManager.size when built, so a new size needs new trees.
	public void OnSizeChanged(CubeDataManager cubeDataManager) {
		// The old trees give up their text objects and child quads before they are replaced.
		FreeAll();
		roots = new CubeTextQuad[cubeDataManager.faces.Length];
		for(int i = 0; i < roots.Length; i++) {
			roots[i] = new CubeTextQuad();
			roots[i].Init(cubeDataManager.faces[i], 0, Vector2.zero, this, planePool);
		}
	}
	
	public void Clear() {
		if(roots != null) {
			foreach(CubeTextQuad root in roots) {
				root.ClearTextObjects();
			}
		}
		if(planePool != null) {
			planePool.Clear();
		}
		// With roots null, LateUpdate and FreeAll do nothing until OnSizeChanged builds new trees;
		// the pool itself is kept.
		roots = null;
	}
	
	public void SetStringList(List<string> list) {
		FreeAll();
		// The old line textures are destroyed and the cached SurfaceStrings dropped, since both
		// are indexed by the old list.
		foreach(KeyValuePair<Texture, Vector2> texture in textures) {
			if(texture.Key != null) {
				Destroy(texture.Key);
			}
		}
		strings = list;
		textures = new KeyValuePair<Texture, Vector2>[list.Count];
		surfaceStrings.Clear();
	}
	
	public SurfaceString GetTextObject(int layer, QuadText.QuadTextOrientation orientation, CubeFace face, int subBand) {
		if(strings.Count == 0) {
			return null;
		}
		
		// Keys stay distinct while layer < 32, orientation is 0 or 1 and subBand < 2^20. For
		// example, face 2, layer 1, orientation 1 and subBand 3 give (131 << 20) + 3.
		int key = ((((int)face.faceID * 32 + layer) * 2 + (int)orientation) << 20) + subBand;
		SurfaceString surfaceString;
		if(!surfaceStrings.TryGetValue(key, out surfaceString)) {
			// Neighbouring bands show consecutive lines; layer, face and orientation move the start.
			int i = (subBand + layer * 3 + (int)orientation + (int)face.faceID * 7) % strings.Count;
			// Textures are made per line on first use and shared by every label that shows that
			// line; Value holds the width and height.
			if(textures[i].Key == null) {
				textures[i] = TextureFromTextCreator.GetTextureAndDimensions(strings[i], SysFont.Alignment.Center, false, c_fontSize);
			}
			surfaceString = new SurfaceString();
			surfaceString.SetText(strings[i]);
			surfaceString.SetTextTexture(textures[i].Key);
			surfaceString.TextureWidth = (int)textures[i].Value.x;
			surfaceString.TextureHeight = (int)textures[i].Value.y;
			surfaceString.SetDistanceFromEdgeOfQuad(c_distanceFromEdge);
			surfaceString.SetDefaultDirection(GetQuadTextDefaults(orientation, face).Direction);
			surfaceStrings[key] = surfaceString;
		}
		
		// A label seen upside down turns half round and measures from the other edge.
		bool reverse = orientation == QuadText.QuadTextOrientation.HORIZONTAL
			? viewDir == CubeFaceVisiblePosition.ViewDirection.DOWN
			: viewDir == CubeFaceVisiblePosition.ViewDirection.LEFT;
		// Direction is set on every call, cached or not, because viewDir can change between
		// frames.
		surfaceString.SetDirection(reverse ? QuadTextDirection.REVERSE : QuadTextDirection.FORWARD);
		surfaceString.SetSideToPositionFrom(reverse ? PositionSide.BOTTOM : PositionSide.TOP);
		return surfaceString;
	}
	
	void LateUpdate() {
		// roots is tested before viewData, so nothing here touches viewData before Init.
		if(!surfaceTextEnabled || roots == null || strings.Count == 0 || viewData.cubeFace == null) {
			return;
		}
		
		CubeFaceVisiblePosition visible = new CubeFaceVisiblePosition(viewData);
		viewDir = visible.ViewDir;
		foreach(CubeTextQuad root in roots) {
			root.DisplayVisibleQuads(visible, viewData.DistanceFromCube, viewData.cubeFace);
		}
	}
	
	void FreeAll() {
		if(roots == null) {
			return;
		}
		foreach(CubeTextQuad root in roots) {
			root.FreeTextObjectsRecursively();
			root.DeleteChildQuads();
		}
	}
	
	GameObject CreatePlane() {
		GameObject plane = new GameObject();
		plane.tag = "SurfaceText";
		// The material goes on first, because PlanePrim's Awake takes the renderer's material.
		plane.AddComponent<MeshRenderer>().material = ShaderManager.surfaceTextMaterial;
		plane.AddComponent<PlanePrim>();
		// Parented to the manager, so pooled planes are destroyed along with its GameObject.
		plane.transform.parent = transform;
		plane.renderer.enabled = false;
		return plane;
	}
}
