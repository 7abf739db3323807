/// <summary>
/// Item types the game handles by value. The paint tool (6) is its own eraser: a tap on paint wipes it
/// (GameManager.ProcessClick → ToolManager.RemoveDoodle, which acts only while tool 6 is held).
/// </summary>
public enum ToolType
{
	Eraser = 6
}
