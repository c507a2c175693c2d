/*
 * Makes a unit standing in smoke step out to a cell from which its primary weapon can hit a
 * target, shoot once, and then walk back to the smoke cell it left. hiddenPosition and wasShoot
 * carry this state across calls and saves. While hiddenPosition is invalid the behaviour looks for
 * a sortie; once it is valid, the behaviour handles the shot and the return.
 */
using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class AttackFromSmoke : AbstractBehaviour, IServiceCreator
    {
        [DoNotSerialize]
        protected IPathBuilder _pathBuilder;
        /// <summary>
        /// Invalid means no sortie is in progress; a valid value is the smoke cell to return to.
        /// </summary>
        [Serialize]
        public IgCoord hiddenPosition = IgCoord.invalid;
        /// <summary>
        /// Set once the single shot of a sortie has been issued, so later calls go straight to the
        /// return move.
        /// </summary>
        [Serialize]
        public bool wasShoot = false;

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.AttackFromSmoke; }
        }

        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
        }

        [Serialize]
        public IUnit CurrentTarget { get; private set; }

        public override IAiAction SelectAction()
        {
            var u = UnitAi.Unit;
            if (!hiddenPosition.isValid)
            {
                if (u.IsInSmoke())
                {
                    var prim = u.IgUnit.parms.primary;
                    if (prim == null) return null;
                    // The unit must afford the move out, the move back and one shot.
                    if (u.Ap < u.MoveCost*2 + prim.actualUseCost) return null;
                    // Half of the AP left after the shot goes to each leg. For example, with 10
                    // AP, a shot cost of 4 and a move cost of 2, the result is floor(6/4) = 1
                    // cell.
                    var maxDistance = (int)System.Math.Floor((u.Ap - prim.actualUseCost) / (2f*u.MoveCost));
                    var graph = IgSingletonMonoBehaviour<IgGame>.instance.graph;
                    // The search starts at the current cell and enters no locked node and no
                    // node in smoke.
                    var nodes = graph.FindReachableNodes(u.Coord, maxDistance, nodeIndex => graph[nodeIndex].coord != u.Coord && (graph.IsNodeLocked(nodeIndex) || AiUtils.IsInSmoke(graph[nodeIndex].coord)));
                    if (nodes == null || nodes.Count == 0) return null;
                    // Takes the first target and node pair that allows a shot, in iteration order,
                    // rather than the best one.
                    foreach (var target in FindTargets())
                    {
                        if (target == null) continue;
                        foreach (int node in nodes)
                        {
                            if (node == -1) continue;
                            var coord = graph[node].coord;
                            if (IgSingletonMonoBehaviour<IgCombat>.i.CanUseSkillFrom(prim, target.IgUnit, coord, IgCoord.invalid) != IgUnit.FightResult.Success) continue;
                            var action = ActionFactory.CreateMoveAction(u, IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(coord));
                            if (action == null || !action.IsAvaliableAction) continue;
                            // Recording the original cell before returning switches later calls to
                            // the shoot-and-return branch.
                            hiddenPosition = u.Coord;
                            wasShoot = false;
                            return action;
                        }
                    }
                }
                return null;
            }
            // While a sortie is recorded but the unit is still in smoke, for example before the
            // outward move has run, nothing is chosen.
            if (!u.IsInSmoke())
            {
                if (!wasShoot)
                {
                    // The stored target is tried first; otherwise the first other target that can
                    // be hit becomes CurrentTarget.
                    if (u.CanAttackNow(CurrentTarget))
                    {
                        var attackTarget = ActionFactory.CreateAttackTargetAction(u, CurrentTarget, IgSkill.Type.Primary);
                        if (attackTarget != null && attackTarget.IsAvaliableAction)
                        {
                            wasShoot = true;
                            return attackTarget;
                        }
                    }
                    foreach (var target in FindTargets())
                    {
                        if (target == null) continue;
                        if (u.CanAttackNow(target))
                        {
                            var attackTarget = ActionFactory.CreateAttackTargetAction(u, target, IgSkill.Type.Primary);
                            if (attackTarget != null && attackTarget.IsAvaliableAction)
                            {
                                CurrentTarget = target;
                                wasShoot = true;
                                return attackTarget;
                            }
                        }
                    }
                }
                // Reached after the shot, or when no target can be hit; hiddenPosition is cleared
                // only when a return move is available, so a blocked return is retried on the next
                // call.
                var moveAction = ActionFactory.CreateMoveAction(u, IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(hiddenPosition));
                if (moveAction == null || !moveAction.IsAvaliableAction) return null;
                hiddenPosition = IgCoord.invalid;
                return moveAction;
            }
            return null;
        }

        /// <summary>
        /// Gathers targets from the squad when there is one, otherwise from the unit's own
        /// perception, and adds CurrentTarget if it is not already present; the calling loops skip
        /// null entries.
        /// </summary>
        private IEnumerable<IUnit> FindTargets()
        {
            IUnit[] result = null;
            if (UnitAi.Squad != null)
            {
                result = UnitAi.Squad.GatherTargets().ToArray();
            }
            else
            {
                result = UnitAi.Perception.GetKnownTargets().ToArray();
            }
            IgUtils.ArrayAppendUnique(ref result, CurrentTarget);
            return result;
        }
    }
}
