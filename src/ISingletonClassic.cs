/// <summary>
/// Marks the plain (non-MonoBehaviour) singletons built on IgSingletonClassic, so the save-game
/// deserializer resolves them to their shared instance instead of creating a new object.
/// </summary>
public interface ISingletonClassic
{
}
