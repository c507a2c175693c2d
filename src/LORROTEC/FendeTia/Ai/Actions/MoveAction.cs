using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Actions
{
	/// <summary>
	/// Walks the unit along a built path, as far as its points and the first harmful drop object
	/// on the way let it (IgCombat.FollowPath). It ends as SuccessfullyCompleted at the goal,
	/// NoMoreAp when the points ran out first, and Interrupted when the walk was stopped elsewhere.
	/// </summary>
	public class MoveAction : AbstractAction
	{
		protected readonly IgCombat.PathDetails path;

		public MoveAction ( IUnit unit, IgCombat.PathDetails path )
			: base(unit)
		{
			this.path = path;
		}

		private int StepsToGo
		{
			get { return Mathf.Min(Mathf.Min(path.stepsAvailable, path.stepsToDropObject), path.path.Length - 1); }
		}

		private IgCoord NodeCoord ( int index )
		{
			return IgSingletonMonoBehaviour<IgGame>.i.graph[path.path[index]].coord;
		}

		public override bool IsAvaliableAction
		{
			get
			{
				return path != null && path.IsValid() && path.unit == Unit.IgUnit && !Unit.IsDead
					&& !Unit.IsBusy() && StepsToGo > 0 && Unit.Coord == NodeCoord(0);
			}
		}

		protected override bool Start ()
		{
			if (!Unit.TryToFollowPath(path))
				return false;
			if (CameraAllowed)
				IgSingletonMonoBehaviour<IgGame>.i.TrackUnitWhileFollowPath(Unit.IgUnit);
			return true;
		}

		protected override AiActionState Result ()
		{
			int stop = StepsToGo;
			if (Unit.Coord == NodeCoord(path.path.Length - 1))
				return AiActionState.SuccessfullyCompleted;
			// Stopped where the points ran out.
			if (Unit.Coord == NodeCoord(stop) && path.stepsAvailable == stop)
				return AiActionState.NoMoreAp;
			return AiActionState.Interrupted;
		}

		protected override void OnInterrupt ()
		{
			Unit.InterruptFollowPath();
		}

		public override void DrawGizmos ()
		{
			if (path == null || !path.IsValid())
				return;
			IgGraph graph = IgSingletonMonoBehaviour<IgGame>.i.graph;
			Vector3[] points = new Vector3[path.path.Length];
			for (int i = 0; i < points.Length; ++i)
				points[i] = graph.GetNodePosition(path.path[i]);
			IgDebugDraw.PolyLine(points, Color.blue);
		}
	}
}
