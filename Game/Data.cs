/// <summary>
/// Where the game keeps its files; CubeDataManager sets it before the cube data is built.
/// </summary>
public static class Data
{
	public static string PersistentDataPath;
}
