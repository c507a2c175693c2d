using UnityEngine;

/// <summary>
/// Walks the unit along a path of movement graph nodes, the first being the node it stands on. It
/// runs from node to node at the unit's move speed (scaled by the game speed) and turns to face
/// each step; every node it reaches is reported to the battle (IgCombat.OnPathNodeEnter), which
/// moves the unit's cell and charges the step. In turbo mode, or when the unit is not shown, it
/// goes through all nodes at once. An interrupted walk stops on the next node reached, unless the
/// task was made not to be interrupted; a unit that dies on the way stops where it is.
/// </summary>
public class IgAiTaskFollowPath : IgAiTask
{
	private readonly int[] path;
	private readonly bool dontInterrupt;

	/// <summary>
	/// Index in the path of the last node reached.
	/// </summary>
	private int reached;
	private float offset;
	private bool interrupted;

	public IgAiTaskFollowPath(IgUnit unit, int[] path, bool dontInterrupt)
		: base(unit)
	{
		this.path = path ?? new int[0];
		this.dontInterrupt = dontInterrupt;
	}

	private static IgGraph graph
	{
		get { return IgSingletonMonoBehaviour<IgGame>.i.graph; }
	}

	/// <summary>
	/// Stops the walk on the next node the unit reaches (at once if it stands on one).
	/// </summary>
	public void Interrupt()
	{
		if (dontInterrupt)
			return;
		interrupted = true;
		if (state == State.Executing && offset <= 0f)
			ChangeState(State.Finished);
	}

	public override void OnStart()
	{
		reached = 0;
		offset = 0f;
		if (path.Length < 2 || !unit.alive)
			return;

		IgSingletonMonoBehaviour<IgCombat>.instance.OnPathStart(unit);
		if (!unit.turboMode && unit.animator != null)
			unit.animator.SwitchToRun();
	}

	public override void OnExecute(float dt)
	{
		base.OnExecute(dt);

		bool instant = unit.turboMode || !unit.gameObject.activeInHierarchy;
		float distance = instant ? float.MaxValue : unit.moveSpeed * dt * IgSingletonClassic<IgGameOptions>.instance.runSpeed;

		while (state == State.Executing)
		{
			if (interrupted || !unit.alive || reached + 1 >= path.Length)
			{
				ChangeState(State.Finished);
				return;
			}

			Vector3 from = graph.GetNodePosition(path[reached]);
			Vector3 to = graph.GetNodePosition(path[reached + 1]);
			float length = Vector3.Distance(from, to);

			Face(to - from);

			if (offset + distance < length)
			{
				offset += distance;
				unit.transform.position = Vector3.Lerp(from, to, length > 0f ? offset / length : 1f);
				return;
			}

			distance -= length - offset;
			offset = 0f;
			++reached;
			unit.transform.position = to;
			IgSingletonMonoBehaviour<IgCombat>.instance.OnPathNodeEnter(path[reached], unit);
		}
	}

	public override void OnFinish()
	{
		if (path.Length < 2)
			return;

		if (unit.alive && unit.animator != null)
			unit.animator.SwitchToIdle();
		IgSingletonMonoBehaviour<IgCombat>.instance.OnPathGoalReach(unit, reached, false);
	}

	public override void OnCancel()
	{
		if (unit != null && unit.alive && unit.animator != null)
			unit.animator.SwitchToIdle();
	}

	private void Face(Vector3 direction)
	{
		if (direction.x == 0f && direction.z == 0f)
			return;
		float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
		Vector3 e = unit.transform.eulerAngles;
		unit.transform.eulerAngles = new Vector3(e.x, yaw, e.z);
	}
}
