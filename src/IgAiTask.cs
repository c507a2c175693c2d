/// <summary>
/// A task that a unit carries out (moving, turning, attacking, waiting), queued in the unit's task
/// queue.
/// </summary>
public class IgAiTask : IgTask
{
	public readonly IgUnit unit;

	private readonly bool hasUnit;

	public IgAiTask(IgUnit unit)
	{
		this.unit = unit;
		hasUnit = (object)unit != null;
	}

	/// <summary>
	/// The task was given a unit whose object has since been destroyed.
	/// </summary>
	public bool unitLost
	{
		get { return hasUnit && unit == null; }
	}
}
