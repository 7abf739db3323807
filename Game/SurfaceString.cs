/*
 * Stores one label's rendered text texture, its pixel size and its placement settings for QuadText
 * to read. The texture size is set on its own rather than read from the texture, and the direction
 * is reported relative to a stored default.
 */
using UnityEngine;

public class SurfaceString {
	// text to be displayed
	private QuadTextDirection defaultDirection;
	private	QuadTextDirection direction;
	private PositionSide positionSide;
	/// <summary>
	/// This is the fraction of free quad height placed between the text and its edge. QuadText
	/// multiplies it by the space left after the text.
	/// </summary>
	private float distance;
	private Texture2D textTexture;
	private string textString;
	private int textureWidth;
	private int textureHeight;
	
	public SurfaceString() {
		
	}
	
	public string TextString {
		get { return this.textString; }
	}
	
	public Texture2D TextTexture {
		get { return this.textTexture; }
	}
	
	public QuadTextDirection Direction {
		// Direction is relative. It is FORWARD whenever it equals the default, and REVERSE for any
		// other value.
		get { return this.direction == defaultDirection ? QuadTextDirection.FORWARD : QuadTextDirection.REVERSE; }
	}
	
	public float DistanceFromEdge {
		get { return this.distance; }
	}
	
	public PositionSide SideToPositionFrom {
		get { return this.positionSide; }
	}
	
	public int TextureHeight {
		get { return this.textureHeight; }
		set { this.textureHeight = value; }
	}
	
	public int TextureWidth {
		get { return this.textureWidth; }
		set { this.textureWidth = value; }
	}
	
	public void SetDistanceFromEdgeOfQuad(float distance) {
		this.distance = distance;
	}
	
	public void SetTextTexture(Texture2D textTexture) {
		textTexture.wrapMode = TextureWrapMode.Clamp; // fixes stripes on ends of label
		this.textTexture = textTexture;
	}
	public void SetTextTexture(Texture textTexture) {
		textTexture.wrapMode = TextureWrapMode.Clamp; // fixes stripes on ends of label
		// If the texture is not a Texture2D, the as cast stores null, while the wrap mode is still
		// set on the original texture.
		this.textTexture = textTexture as Texture2D;
	}
	
	public void SetText(string text) {
		this.textString = text;
	}
	
	public void SetDirection(QuadTextDirection direction) {
		this.direction = direction;
	}
	
	public void SetDefaultDirection(QuadTextDirection defaultDirection) {
		this.defaultDirection = defaultDirection;
	}
	
	public void SetSideToPositionFrom(PositionSide side) {
		this.positionSide = side;
	}
}
