/// <summary>
/// Item-type ids of the tools the code treats specially, compared with ToolManager.CurrentToolID().
/// </summary>
public static class ToolID
{
	public const int PENCIL = 6;
	public const int TOOLID_PAINT_CAN = 6;
	public const int TOOLID_DOODLE = 7;
}
