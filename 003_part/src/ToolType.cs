/// <summary>
/// Item types the server can hand out that the game handles by value; none of 6 (paint), 7 (badger)
/// or -1 (default chisel).
/// </summary>
public enum ToolType
{
	Eraser = 8
}
