/*
 * Owns one mesh that batches every HUDElement as a quad, and keeps the canvas size and orientation
 * used to lay them out. Elements get the shared vertex, UV and colour arrays through SetBuffers,
 * and LateUpdate copies the arrays flagged as dirty into the mesh. Independent elements sit in a
 * separate array with no mesh space and receive input, hiding, alpha, transition and resize calls.
 * Gestures go to the accepting element with the lowest ZIndex, and Me points to the last enabled
 * instance.
 */
using UnityEngine;

[RequireComponent(typeof(MeshRenderer), typeof(MeshFilter), typeof(Camera))]
public class HUDManager : MonoBehaviour {

	/// <summary>
	/// Static canvas size in the current orientation: width and height are swapped in landscape,
	/// and orientation holds 0, 90, 180 or 270 once RotateToOrientation has run with a definite
	/// orientation.
	/// </summary>
	[HideInInspector]
	public static int canvasWidth = -1;
	[HideInInspector]
	public static int canvasHeight = -1;
	[HideInInspector]
	public static int canvasOrientation = -1;

	private static float _DPIScaleMultiplier = 1;
	/// <summary>
	/// Zero means not yet computed; DPIScale fills it once and multiplies by _DPIScaleMultiplier on
	/// every call.
	/// </summary>
	private static float _DPIScale;

	public static HUDManager Me;

	/// <summary>
	/// Element slot i owns vertices, UVs and colours 4i..4i+3 and indices 6i..6i+5; these arrays
	/// grow together in ExpandElements.
	/// </summary>
	private UnityEngine.Vector3[] vertices = new UnityEngine.Vector3[0];
	private int[] indices = new int[0];
	private UnityEngine.Vector2[] uvs = new UnityEngine.Vector2[0];
	private Color[] colors = new Color[0];
	private HUDElement[] elements = new HUDElement[0];
	private HUDElementIndependent[] independentElements = new HUDElementIndependent[0];

	enum Winding { clockwise, anticlockwise }

	private Winding winding;
	private Mesh mesh;
	private Renderer myRenderer;

	[HideInInspector]
	public float textureWidth;
	[HideInInspector]
	public float textureHeight;
	[HideInInspector]
	public Camera HUDCamera;

	[HideInInspector]
	public bool VertsChanged, UVsChanged, IndicesChanged, colorsChanged;

	/// <summary>
	/// Set when the arrays were resized, forcing LateUpdate to rebuild the whole mesh.
	/// </summary>
	private bool vertCountChanged;

	/// <summary>
	/// Canvas values last seen by Update; starting orientation at -1 makes the first Update notify
	/// every element.
	/// </summary>
	[HideInInspector]
	public int screenWidth = -1;
	[HideInInspector]
	public int screenHeight = -1;
	[HideInInspector]
	public int screenOrientation = -1;

	private DeviceOrientation currentOrientation = DeviceOrientation.Portrait;

	public GameObject hudToolElementPrefab;
	public GameObject hudCustomElementPrefab;
	public GameObject hudIndependentPrefab;

	[HideInInspector]
	public bool allHidden;

	// Use this for initialization
	void Awake() {

		HUDCamera = GetComponent<Camera>();
		var filter = GetComponent<MeshFilter>();
		filter.mesh = new Mesh();

		// The new mesh is read back through sharedMesh so later edits touch that same instance.
		mesh =  filter.sharedMesh;

		RotateToOrientation(DeviceOrientation.Portrait);

	}

	public void RotateToOrientation(DeviceOrientation orientation) {
		switch(orientation) {
		case DeviceOrientation.Portrait:
			HUDManager.canvasOrientation = 0;
			HUDManager.canvasWidth = Screen.width;
			HUDManager.canvasHeight = Screen.height;
			break;
		case DeviceOrientation.PortraitUpsideDown:
			HUDManager.canvasOrientation = 180;
			HUDManager.canvasWidth = Screen.width;
			HUDManager.canvasHeight = Screen.height;
			break;
		case DeviceOrientation.LandscapeLeft:
			HUDManager.canvasOrientation = 90;
			HUDManager.canvasWidth = Screen.height;
			HUDManager.canvasHeight = Screen.width;
			break;
		case DeviceOrientation.LandscapeRight:
			HUDManager.canvasOrientation = 270;
			HUDManager.canvasWidth = Screen.height;
			HUDManager.canvasHeight = Screen.width;
			break;
		// Face-up, face-down and unknown keep the previous orientation and only refresh the size,
		// though currentOrientation still records the passed value.
		default:
			if(canvasOrientation == 90 || canvasOrientation == 270) {
				canvasWidth = Screen.height;
				canvasHeight = Screen.width;
			}
			else {
				canvasWidth = Screen.width;
				canvasHeight = Screen.height;
			}
			break;
		}

		currentOrientation = orientation;

	}

	public void SetCanvasAlpha(float alpha) {

		foreach(HUDElement element in this.elements) {
			if(element != null) {
				element.baseAlpha = alpha;
				element.UpdateColors();
			}
		}

		foreach(HUDElementIndependent elementInd in this.independentElements) {
			if(elementInd != null) {
				elementInd.baseAlpha = alpha;
				elementInd.UpdateColors();
			}
		}
	}

	/// <summary>
	/// Rotates a point into the current canvas orientation. With rotateAtBottomLeft the point is
	/// only rotated about the origin; otherwise it is rotated about the canvas centre. At 90
	/// degrees on an 800 by 600 canvas, (0,0) shifts to (-400,-300), rotates to (-300,400), then
	/// gains (300,400) to give (0,800).
	/// </summary>
	public static void ApplyCanvas(ref Vector3 v, bool rotateAtBottomLeft = false) {
		if(HUDManager.canvasOrientation == 0) return;

		// Rotate 180 return
		if(HUDManager.canvasOrientation == 180) {
			if(!rotateAtBottomLeft) {
				v.x = HUDManager.canvasWidth - v.x;
				v.y = HUDManager.canvasHeight - v.y;
			}
			else {
                v.x = -v.x;
                v.y = -v.y;
			}
			return;
		}

		// Make the rotation axis into the centre
		if(!rotateAtBottomLeft) {
			v.x -= HUDManager.canvasWidth/2;
			v.y -= HUDManager.canvasHeight/2;
		}

		switch(HUDManager.canvasOrientation) {
		case 90:
			float temp90x = v.x;
			v.x = v.y;
			v.y = -temp90x;
			break;
		case 270:
			float temp270x = v.x;
			v.x = -v.y;
			v.y = temp270x;
			break;
		default:
			break;
		}

		// The shift back uses height and width swapped because the rotation exchanged the axes;
		// integer division halves odd sizes downward.
		if(!rotateAtBottomLeft) {
			v.x += HUDManager.canvasHeight/2;
			v.y += HUDManager.canvasWidth/2;
		}
	}

	/// <summary>
	/// Only on iPhone players and only outside portrait: the touch point moves down by a DPI-scaled
	/// amount, down again at 180, or also right at 90 and left at 270.
	/// </summary>
	public static void ApplyCanvasTouchCompensation(ref Vector2 v) {
		if (Application.platform == RuntimePlatform.IPhonePlayer) {
			float dpiMultiplier = HUDManager.DPIScale();
			dpiMultiplier = 8f * dpiMultiplier;
			dpiMultiplier *= 0.9202454f;

			if(canvasOrientation == 0) return;

			v.y -= dpiMultiplier;

			if (canvasOrientation == 180) {
				v.y -= dpiMultiplier;
			}
			else if (canvasOrientation == 90) {
				v.x+=dpiMultiplier;
			}
			else {
				v.x-=dpiMultiplier;
			}
		}
	}

	public void OnEnable() {
		// Caches the material texture size in public fields, sets Me, and re-hands the current
		// arrays to every element.
		Texture mainTexture = renderer.material.mainTexture;
		textureWidth = mainTexture.width;
		textureHeight = mainTexture.height;

		Me = this;

		foreach(HUDElement element in this.elements) {
			if(element != null) {
				element.SetBuffers(vertices, uvs, colors);
			}
		}


	}

	public void OnDestroy() {
		if (mesh == null)
			return;
		Destroy(mesh);
	}

	public bool ProcessClick(Vector2 screenPoint, bool fingerDownTap, ref bool allowsTapThrough) {
		return ProcessGeneric(elem => elem.ProcessClick(screenPoint, fingerDownTap), ref allowsTapThrough);
	}

	public bool ProcessHold(Vector2 screenPoint) {
		return ProcessGeneric(elem => elem.ProcessHold(screenPoint));
	}

	public bool ProcessHoldEnd(Vector2 screenPoint) {
		return ProcessGeneric(elem => elem.ProcessHoldEnd(screenPoint));
	}

	public bool ProcessDragBegin(Vector2 screenPoint) {
		return ProcessGeneric(elem => elem.ProcessDragBegin(screenPoint));
	}

	public bool ProcessDrag(Vector2 screenPoint) {
		return ProcessGeneric(elem => elem.ProcessDrag(screenPoint));
	}

	public bool ProcessDragEnd(Vector2 screenPoint) {
		return ProcessGeneric(elem => elem.ProcessDragEnd(screenPoint));
	}

	public bool ProcessDragFailed() {
		return ProcessGeneric(elem => elem.ProcessDragFailed());
	}

	private bool ProcessGeneric(System.Func<HUDElementSuper, bool> gestureFunction) {
		bool dummy = false;
		return ProcessGeneric(gestureFunction, ref dummy);
	}

	/// <summary>
	/// gestureFunction runs on every non-null element rather than stopping at a hit, so each one
	/// sees the gesture; among those returning true the lowest ZIndex wins, ties going to the
	/// earlier element and regular elements ahead of independent ones. allowsTapThrough takes the
	/// winner's value and is untouched when nothing accepts.
	/// </summary>
	private bool ProcessGeneric(System.Func<HUDElementSuper, bool> gestureFunction, ref bool allowsTapThrough) {

		HUDElementSuper found = null;

		bool elemAllowsTapThrough = false;

		float bestIndex = float.MaxValue;
		for(int i = 0; i < this.elements.Length; i++) {
			var elem = this.elements[i];
			elemAllowsTapThrough = elem != null ? elem.AllowTapThrough () : false;
			if(elem != null && gestureFunction(elem) && elem.ZIndex < bestIndex) {
				found = elem;
				bestIndex = elem.ZIndex;
				allowsTapThrough = elemAllowsTapThrough;
			}
		}

		for(int i = 0; i < this.independentElements.Length; i++) {
			var iElem = this.independentElements[i];
			elemAllowsTapThrough = iElem != null ? iElem.AllowTapThrough() : false;
			if(iElem != null && gestureFunction(iElem) && iElem.ZIndex < bestIndex) {
				found = iElem;
				bestIndex = iElem.ZIndex;
				allowsTapThrough = elemAllowsTapThrough;
			}
		}

		return found != null;
	}

	public void HideAll(bool hidden, bool unused = false) {
		// The flag is set before notifying, so each element can read allHidden inside
		// OnHiddenChanged.
		allHidden = hidden;
		
		if(elements != null) {
			for (int i = 0; i < elements.Length; i++) {
				if (elements [i] != null) {
					elements [i].OnHiddenChanged ();
				}
			}
		}

		if(independentElements != null) {
			for (int i = 0; i < independentElements.Length; i++) {
				if(independentElements[i] != null) {
					independentElements[i].OnHiddenChanged();
				}
			}
		}
	}

	/// <summary>
	/// Returns at the first blocking element; only independent elements receive the dragging flag.
	/// </summary>
	public bool UIBlocksTap(Vector2 position, bool dragging = false) {

		for(int i = 0; i < this.elements.Length; i++) {
			var elem = this.elements[i];
			if(elem != null && elem.BlocksForPosition(position)) {
				return true;
			}
		}

		for(int i = 0; i < this.independentElements.Length; i++) {
			var iElem = this.independentElements[i];
			if(iElem != null && iElem.BlocksForPosition(position, dragging)) {
				return true;
			}
		}

		return false;
	}

	public bool IsDragging() {
		for(int i = 0; i < this.elements.Length; i++) {
			var elem = this.elements[i];
			if(elem != null && elem.InputState == HUDElementSuper.HudElemInputState.Dragging) {
				return true;
			}
		}
		
		for(int i = 0; i < this.independentElements.Length; i++) {
			var iElem = this.independentElements[i];
			if(iElem != null && iElem.InputState == HUDElementSuper.HudElemInputState.Dragging) {
				return true;
			}
		}

		return false;
	}

	void Update () {
		for (int i = 0; i < elements.Length; i++) {
			HUDElement element = elements [i];
			if (element != null) {
				element.UpdateTransitions ();
			}
		}

		for (int i = 0; i < independentElements.Length; i++) {
			HUDElementIndependent element = independentElements [i];
			if (element != null) {
				element.UpdateTransitions ();
			}
		}


		// Re-running the stored orientation each frame picks up Screen size changes; any change
		// then triggers OnScreenResolutionChanged on all elements.
		RotateToOrientation(currentOrientation);

		if(screenWidth != HUDManager.canvasWidth ||
			screenHeight != HUDManager.canvasHeight ||
			screenOrientation != HUDManager.canvasOrientation) {

			screenWidth = HUDManager.canvasWidth;
			screenHeight = HUDManager.canvasHeight;
			screenOrientation = HUDManager.canvasOrientation;

			for(var i = 0; i < elements.Length; i ++) {
				var elem = elements[i];
				if(elem != null) {
					elements[i].OnScreenResolutionChanged();
				}
			}

			for(var i = 0; i < independentElements.Length; i ++) {
				var elem = independentElements[i];
				if(elem != null) {
					independentElements[i].OnScreenResolutionChanged();
				}
			}
		}
	}

	void LateUpdate() {
		if (vertCountChanged) {
			// A resized buffer set needs Clear first and vertices assigned before triangles,
			// because Unity checks triangle indices against the current vertex count.
			mesh.Clear();
			mesh.vertices = vertices;
			mesh.colors = colors;
			mesh.uv = uvs;
			mesh.triangles = indices;
			mesh.RecalculateBounds();
			vertCountChanged = false;
			vertCountChanged = false;
			colorsChanged = false;
			UVsChanged = false;
			IndicesChanged = false;
		}
		else {
			if (VertsChanged) {
				VertsChanged = false;
				mesh.vertices = vertices;
				mesh.RecalculateBounds();
			}

			if (colorsChanged) {
				colorsChanged = false;
				mesh.colors = colors;
			}
			if (UVsChanged) {
				UVsChanged = false;
				mesh.uv = uvs;
			}
			if (IndicesChanged) {
				IndicesChanged = false;
				mesh.triangles = indices;
			}
		}

	}

	/// <summary>
	/// Same slot search and setup as the generic AddElement below, but the component added is
	/// HUDAnimatedElement and Assign also receives the end image type and frame rate.
	/// </summary>
	public HUDAnimatedElement AddElement<HUDElementAnimated>(HUDElement.ImageType firstType, HUDElement.ImageType endType, float fps, float blxuvFac = 0, float blyuvFac = 0, float trxuvFac = 1, float tryuvFac = 1){
		int elementIndex = 0;
		for (; elementIndex < elements.Length; elementIndex++) {
			if (elements [elementIndex] == null)
				break;
		}
		if (elementIndex == elements.Length) {
			elementIndex = ExpandElements (1);
		}

		GameObject element = new GameObject();
		element.transform.parent = this.transform;
		var el = element.AddComponent<HUDAnimatedElement>();

		elements[elementIndex] = el;

		elements[elementIndex].SetUvFactors(blxuvFac, blyuvFac, trxuvFac, tryuvFac);
		el.SetBuffers(vertices, uvs, colors);
		el.Assign (firstType, endType, elementIndex, fps);
		el.Hidden = false;
		return el;

	}

	public T AddElement<T>(HUDElement.ImageType type, float blxuvFac = 0, float blyuvFac = 0, float trxuvFac = 1, float tryuvFac = 1) where T : HUDElement{
		// Reuses the first null slot left by RemoveElement, and grows by one slot only when none
		// is free.
		int elementIndex = 0;
		for(; elementIndex < elements.Length; elementIndex++) {
			if(elements[elementIndex] == null)
				break;
		}
		if(elementIndex == elements.Length) {
			elementIndex = ExpandElements(1);
		}

		GameObject element = new GameObject();
		element.transform.parent = this.transform;

		elements[elementIndex] = (HUDElement)element.AddComponent<T>();
		
		elements[elementIndex].SetUvFactors(blxuvFac, blyuvFac, trxuvFac, tryuvFac);
		var tempElem = elements[elementIndex];
		// Buffers are handed over before Assign, which receives the slot index of this element's
		// quad.
		tempElem.SetBuffers(vertices, uvs, colors);
		tempElem.Assign(type, elementIndex);
		tempElem.Hidden = false;

		return tempElem as T;
	}

	/// <summary>
	/// Only the reference array grows here; no vertex, UV, index or colour space is reserved, and
	/// the caller's element and object are used as given.
	/// </summary>
	public HUDElementIndependent AddIndependentElement(HUDElementIndependent hudElementIndependent, GameObject elemObject) {
		int elementIndex = 0;
		for(; elementIndex < independentElements.Length; elementIndex ++) {
			if(independentElements[elementIndex] == null)
				break;
		}
		if(elementIndex == independentElements.Length) {
			var temp = independentElements;
			independentElements = new HUDElementIndependent[independentElements.Length + 1];
			temp.CopyTo(independentElements, 0);
		}

		elemObject.transform.parent = this.transform;

		independentElements[elementIndex] = hudElementIndependent;

		var elem = independentElements[elementIndex];

		return elem;
	}

	public void RemoveElement(HUDElement element) {
		// Nulling the slot lets the next AddElement reuse it; element.Index must be the slot given
		// at Assign.
		elements [element.Index] = null;
		element.Hidden = true;
		Destroy(element.gameObject);
		element.Destroy();
	}

	public void RemoveElement(HUDElementIndependent element) {
		// Clears every slot holding this element, so a duplicate entry is removed too.
		for(int i = 0; i < independentElements.Length; i ++) {
			if(independentElements[i] == element) {
				independentElements[i] = null;
			}
		}

		element.Destroy();
		Destroy(element.gameObject);
	}

	private int ExpandElements(int expandAmount) {
		int startIndex = elements.Length;

		HUDElement[] tempElements = elements;
		elements = new HUDElement[elements.Length + expandAmount];
		tempElements.CopyTo(elements, 0);

		Vector3[] tempVertices = vertices;
		vertices = new Vector3[vertices.Length + expandAmount * 4];
		tempVertices.CopyTo(vertices, 0);

		Vector2[] tempUVs = uvs;
		uvs = new Vector2[uvs.Length + expandAmount * 4];
		tempUVs.CopyTo(uvs, 0);

		int[] tempIndices = indices;
		indices = new int[indices.Length + expandAmount * 6];
		tempIndices.CopyTo(indices, 0);

		Color[] tempColors = colors;
		colors = new Color[colors.Length + expandAmount * 4];
		tempColors.CopyTo(colors, 0);


		// All arrays were replaced, so every element is handed the new buffers; otherwise they
		// would keep writing into the old copies.
		for(int i = 0; i < elements.Length; i++) {
			var elem = elements[i];
			if(elem != null) {
				elements[i].SetBuffers(vertices, uvs, colors);
			}
		}

		// Only the new slots get indices, each quad being two triangles over its four vertices;
		// for slot 2, anticlockwise gives 8,9,11 and 11,9,10. winding starts as clockwise, the
		// enum's first value.
		for (int i = startIndex; i < elements.Length; i++) {
			int inIndex = i * 6;
			switch(winding) {
			case Winding.anticlockwise:
				indices[inIndex++] = i * 4;
				indices[inIndex++] = i * 4 + 1;
				indices[inIndex++] = i * 4 + 3;
				indices[inIndex++] = i * 4 + 3;
				indices[inIndex++] = i * 4 + 1;
				indices[inIndex++] = i * 4 + 2;
				break;
			case Winding.clockwise:
				indices[inIndex++] = i * 4;
				indices[inIndex++] = i * 4 + 3;
				indices[inIndex++] = i * 4 + 1;
				indices[inIndex++] = i * 4 + 3;
				indices[inIndex++] = i * 4 + 2;
				indices[inIndex++] = i * 4 + 1;
				break;
			}
		}
		vertCountChanged = true;

		return startIndex;
	}

	public static void SetDPIScaleMultiplier(float f){
		_DPIScaleMultiplier = f;
	}

	public static float DPIScale() {
		// A Screen.dpi of 0 means unknown, so 0.88 is used; otherwise dpi / 150, so 300 dpi gives
		// 2. The value is cached, so only the multiplier changes it later.
		if(_DPIScale == 0) {
			if(Screen.dpi == 0) {
				_DPIScale = 0.88f;
			}
			else {
				_DPIScale = Screen.dpi / 150f;
			}
		}
		return _DPIScale *_DPIScaleMultiplier;
	}
}
