/// <summary>
/// Stand-in for the crash report service: no report is collected or sent in this build.
/// </summary>
public static class IgDebugReport
{
	public static void Init()
	{
	}
}
