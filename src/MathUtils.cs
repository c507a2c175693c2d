/// <summary>
/// Float constants for the easing curves.
/// </summary>
public static class MathUtils
{
	public const float kPI = 3.14159265358979f;
	public const float kHalfPI = kPI * 0.5f;
}
