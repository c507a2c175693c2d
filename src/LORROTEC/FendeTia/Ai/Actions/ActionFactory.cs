using System;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Actions
{
	/// <summary>
	/// Makes the actions of the behaviours; the moves get their paths from the path builder. A
	/// move that has no path gives null.
	/// </summary>
	public class ActionFactory : IInitializableService
	{
		private IPathBuilder pathBuilder;

		public void Init ( IServiceLocator locator )
		{
			pathBuilder = locator.FindService<IPathBuilder>();
		}

		public IAiAction CreateMoveAction ( IUnit unit, Vector3 destination )
		{
			return CreateMoveAction(unit, pathBuilder.BuildPath(unit, destination));
		}

		public IAiAction CreateMoveAction ( IUnit unit, IgCombat.PathDetails path )
		{
			if (path == null || !path.IsValid())
				return null;
			return new MoveAction(unit, path);
		}

		/// <summary>
		/// A walk to a cell within the follow distance of the leader.
		/// </summary>
		public IAiAction CreateFollowUnitAction ( IUnit unit, IUnit leader )
		{
			if (leader == null)
				return null;
			float distance = FollowUnitAction.AcceptableDistance * IgSingletonMonoBehaviour<IgGrid>.i.cellSize;
			IgCombat.PathDetails path = pathBuilder.BuildPathAt(unit, leader.Position, distance);
			if (path == null || !path.IsValid())
				return null;
			return new FollowUnitAction(unit, leader, path);
		}

		public IAiAction CreateAttackTargetAction ( IUnit unit, IUnit target, IgSkill.Type skillType )
		{
			if (target == null)
				return null;
			return new AttackTargetAction(unit, target, skillType);
		}

		public IAiAction CreateCustomAction ( IUnit unit, Func<bool> start )
		{
			return new CustomAction(unit, start);
		}
	}
}
