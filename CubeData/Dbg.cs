public static class Dbg
{
	public static bool IsDebug()
	{
#if UNITY_EDITOR || POINT_RELEASE
		return true;
#else
		return false;
#endif		
	}
}
