/*
 * Places one text label, a pooled plane carrying a SurfaceString texture, on a quad of a cube
 * face, and fades it. InitPlaneObject takes a plane from the shared pool, sizes it from the
 * texture's aspect ratio and parents it to the face. PutTextPlaneOntoFace then rotates the plane
 * and offsets it within the quad. ShowText runs these two in order, and runs the init again after
 * RemoveTextObjectRef has set the reset flag. FreeTextGameObjects and RemoveTextObjectRef return
 * the plane to the pool and reparent it under the text manager.
 */
using UnityEngine;

public class QuadText {
	public enum QuadTextOrientation { HORIZONTAL, VERTICAL }
	
	private QuadTextDirection direction;
	private PositionSide positionSide;
	private CubeTextQuad quadParent;
	private CubeSurfaceTextManager cubeTextManager;
	private Pool<GameObject> gameObjectPool;
	private GameObject textPlaneObject;
	private QuadTextOrientation orientation;
	private float quadSize;
	private SurfaceString surfaceString;
	
	/// <summary>
	/// Set by RemoveTextObjectRef and cleared by ShowText, which runs InitPlaneObject again while
	/// it is set.
	/// </summary>
	private bool needsReset;
	
	public QuadText(CubeSurfaceTextManager textManager, Pool<GameObject> gObjPool, CubeTextQuad quadParent, QuadTextOrientation orientation) {
		this.cubeTextManager = textManager;
		this.gameObjectPool = gObjPool;
		this.quadParent = quadParent;
		this.orientation = orientation;
		this.quadSize = GetQuadSize();
	}
	
	/* Getters */
	public PositionSide PositionSide {
		get { return positionSide; }
	}
	
	public void InitPlaneObject() {	
		// The defaults only seed the position side, and PutTextPlaneOntoFace later overwrites it
		// with the SurfaceString's own side.
		QuadTextDefaults defaults = CubeSurfaceTextManager.GetQuadTextDefaults(orientation, quadParent.Face);
		if(defaults != null) {
			SetSideToPositionFrom(defaults.PositionSide);
		}
		
		surfaceString = cubeTextManager.GetTextObject(quadParent.Layer, orientation, quadParent.Face, quadParent.GetSubBand(orientation));
		if(surfaceString == null) {
			return;
		}
		
		float inverseTexRatio = (float)surfaceString.TextureHeight / (float)surfaceString.TextureWidth;
		// A texture taller than it is wide is not shown. A 256 by 64 texture gives a ratio of
		// 0.25, so a plane 1.0 wide gets a height of 0.25.
		if(inverseTexRatio > 1f) {
			return;
		}
		
		// check if we have enough space for:
		// 1. quad size initially -> width
		// 2. quad size times ratio -> height
		float quadSizeHeight = quadSize*inverseTexRatio;
		// A plane that is already held is reused, so a second one is not taken from the pool.
		if(textPlaneObject == null) {
			textPlaneObject = gameObjectPool.GetFreeItem();
		}
		
		textPlaneObject.renderer.enabled = true;
		PlanePrim planePrim = textPlaneObject.GetComponent<PlanePrim>();
		planePrim.Build(quadSize, quadSizeHeight);
		
		surfaceString.TextTexture.wrapMode = TextureWrapMode.Clamp;
		planePrim.SetMaterial(surfaceString.TextTexture);
		
		textPlaneObject.transform.parent = quadParent.Face.transform;
		textPlaneObject.transform.localPosition = Vector3.zero;
	}
	
	public void SetQuadParent(CubeTextQuad ctq) {
		this.quadParent = ctq;
	}
	
	public void SetSideToPositionFrom(PositionSide side) {
		this.positionSide = side;
	}
	
	public void SetDirection(QuadTextDirection direction) {
		this.direction = direction;
	}
	
	public void SetIntensity(float intensity) {
		if(this.textPlaneObject != null) {
			Color c = this.textPlaneObject.renderer.material.color;
			
			// The current alpha is capped at the manager's maximum before the change is measured.
			c.a = (c.a > cubeTextManager.CurrentMaxIntensity) ? cubeTextManager.CurrentMaxIntensity : c.a;
			
			float change = intensity - c.a;
			float changePerSec = change*(1.0f/Time.deltaTime);
			// Only rises are limited, because a fall gives a negative rate. With alpha 0.2, a
			// target of 1, a 0.02 s frame and a limit of 2 per second, the rate is 40 per second,
			// so alpha becomes 0.24.
			if(cubeTextManager.MaxIntensityChangePerSecond < changePerSec) {
				intensity = c.a + cubeTextManager.MaxIntensityChangePerSecond*Time.deltaTime;
			}
			
			c.a = intensity;
			this.textPlaneObject.renderer.materials[0].color = c;
		}
	}
	
	public void FreeTextGameObjects() {
		if(textPlaneObject != null) {
			gameObjectPool.FlagFreeItem(textPlaneObject);
			
			// parent child
			textPlaneObject.transform.parent = cubeTextManager.transform;
			// stop display
			textPlaneObject.renderer.enabled = false;
			
			// reset transform
			textPlaneObject.transform.localPosition = Vector3.zero;
			
			textPlaneObject = null;
		}
		
		surfaceString = null;
	}
	
	/// <summary>
	/// Does the same as FreeTextGameObjects but also sets needsReset, so the next ShowText runs
	/// InitPlaneObject again.
	/// </summary>
	public void RemoveTextObjectRef() {
		if(textPlaneObject != null) {
			// parent child
			textPlaneObject.transform.parent = cubeTextManager.transform;
			// stop display
			textPlaneObject.renderer.enabled = false;
			
			// reset transform
			textPlaneObject.transform.localPosition = Vector3.zero;
			
			gameObjectPool.FlagFreeItem(textPlaneObject);
			textPlaneObject = null;
			
			UnityEngine.Object.Destroy(textPlaneObject);
		}
		
		surfaceString = null;
		needsReset = true;
	}
	
	public void ShowText() {
		if(textPlaneObject == null || needsReset) {
			InitPlaneObject();
		}
		needsReset = false;
		
		PutTextPlaneOntoFace();
	}
	
	/* Private helpers */
	private float GetQuadSize() {
		// The quad size halves with each layer. If CubeDataManager.size were 100, layer 0 would
		// give 1.0 and layer 2 would give 0.25.
		return (float)CubeDataManager.size*0.01f/(1 << quadParent.Layer);
	}
	
	private void PutTextPlaneOntoFace() {
		// The SurfaceString is fetched again on every call, so its direction and side are
		// refreshed each time the text is shown.
		surfaceString = cubeTextManager.GetTextObject(quadParent.Layer, orientation, quadParent.Face, quadParent.GetSubBand(orientation));
		if(surfaceString == null || textPlaneObject == null) {
			return;
		}
		
		SetDirection(surfaceString.Direction);
		SetSideToPositionFrom(surfaceString.SideToPositionFrom);
		
		// set the rotation
		float rotation = 0;
		if(orientation == QuadTextOrientation.VERTICAL) {
			rotation += 90.0f;
		}
		if(direction == QuadTextDirection.REVERSE) {
			rotation += 180.0f;
		}
		// The rotation is 0, 90, 180 or 270 degrees: vertical text turns a quarter turn and
		// reverse text turns a further half turn.
		textPlaneObject.transform.localRotation = Quaternion.Euler(0, 0, rotation);
		
		float inverseTexRatio = (float)surfaceString.TextureHeight / (float)surfaceString.TextureWidth;
		if(inverseTexRatio > 1f) {
			return;
		}
		
		// check if we have enough space for:
		// 1. quad size initially -> width
		// 2. quad size times ratio -> height
		float quadSizeHeight = quadSize*inverseTexRatio;
		
		// figure out where to position this thing
		float offsetXFull = quadParent.PositionOnFace.x*((float)CubeDataManager.size*0.01f);
		float offsetYFull = quadParent.PositionOnFace.y*((float)CubeDataManager.size*0.01f);
		// The free height left after the text is scaled by DistanceFromEdge, and positionHeight is
		// the text's centre measured from one edge. With a quad of 1.0, a text height of 0.25 and
		// a distance of 0.5, it is 0.375 + 0.125 = 0.5. BOTTOM measures it from the opposite edge
		// instead.
		float height = GetAvailableHeight(quadSizeHeight)*surfaceString.DistanceFromEdge;
		float positionHeight = height + quadSizeHeight*0.5f;
		if(this.positionSide == global::PositionSide.BOTTOM) {
			positionHeight = this.quadSize - positionHeight;
		}
		if(orientation == QuadTextOrientation.HORIZONTAL) {
			// Each axis adds half the face size, subtracts the quad's offset on the face scaled to
			// face units, then subtracts the text's place within the quad. The horizontal case
			// centres the text across the quad width, while the vertical case swaps which axis
			// gets positionHeight. The 0.01 z sets the plane slightly out along local z.
			textPlaneObject.transform.localPosition = new Vector3(
				-offsetXFull * 1 
					+ (float)CubeDataManager.size * 0.005f
					- this.quadSize * 0.5f
				,
				-offsetYFull * 1
					+ (float)CubeDataManager.size * 0.005f
					- positionHeight,
				0.01f
			);
		} else {
			textPlaneObject.transform.localPosition = new Vector3(
				-offsetXFull * 1 
					+ (float)CubeDataManager.size * 0.005f
					- positionHeight
				,
				-offsetYFull * 1
					+ (float)CubeDataManager.size * 0.005f
					-this.quadSize * 0.5f ,
				0.01f
			);
		}
	}
	
	private float GetAvailableHeight(float textureHeight) {
		return this.quadSize - textureHeight;
	}
}
