/*
 * Keeps a unit near its patrol leader. When the Manhattan distance is above
 * FollowUnitAction.AcceptableDistance and the unit can afford a move, it issues a follow action.
 */
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class Follow : AbstractBehaviour, IServiceCreator
    {
        public Follow()
        {
            
        }
        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.FollowLeader; }
        }

        /// <summary>
        /// The unit's role must be a PatrolMemberRole; with any other role the as-cast yields null
        /// and reading Leader throws.
        /// </summary>
        public IUnit Leader
        {
            get { return (UnitAi.Role as LORROTEC.FendeTia.Ai.Units.Roles.PatrolMemberRole).Leader; }
        }

        public override IAiAction SelectAction()
        {
            var u = UnitAi.Unit;
            if (u.Ap >= u.MoveCost && !NearFrom(Leader))
            {
                var action = ActionFactory.CreateFollowUnitAction(u, Leader);
                if (action == null || !action.IsAvaliableAction)
                {
                    return null;
                };
                return action;
            }
            return null;
        }

        private bool NearFrom(IUnit leader)
        {
            var positionLeader = leader.Coord;
            var position = UnitAi.Unit.Coord;
            return positionLeader.ManhattanDistance(position) <= FollowUnitAction.AcceptableDistance;
        }
    }
}
