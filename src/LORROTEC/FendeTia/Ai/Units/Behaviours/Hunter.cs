/*
 * Chases the nearest reachable target from a filtered list. The target is chosen by the static
 * FindNextTarget in hunter mode, which Depredator also uses with hunter mode off. Each call
 * attacks if the unit can; otherwise it moves toward a fire position, passing the ally-filtered
 * target list to StraightForwardAttack.MoveToFirePosition.
 */
using System.Linq;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class Hunter : AbstractBehaviour, IServiceCreator
    {
        [DoNotSerialize]
        protected IPathBuilder _pathBuilder;

        public Hunter()
        {
        }

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.Hunter; }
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
            if (CurrentTargetIsBad())
            {
                CurrentTarget = FindNextTarget();
            }
            if (CurrentTarget == null)
            {
                return null;
            }

            if (u.CanAttackNow(CurrentTarget))
            {
                var act = ActionFactory.CreateAttackTargetAction(u, CurrentTarget, IgSkill.Type.Primary);
                if (act == null || !act.IsAvaliableAction) return null;
                return act;
            }

            var action = StraightForwardAttack.MoveToFirePosition(u, CurrentTarget, FindTargets(), _pathBuilder);
            if (action == null || !action.IsAvaliableAction)
            {
                return null;
            }

            return action;
        }

        protected virtual bool CurrentTargetIsBad()
        {
            // A perceived target forces a new pick on every call, but the pick first returns the
            // unit's stored AttackUnit if it is still alive.
            return CurrentTarget == null || CurrentTarget.IsDead || UnitAi.Perception.HasAnyTarget();
        }

        protected virtual IUnit FindNextTarget()
        {
            return FindNextTarget(UnitAi.Unit, true, _pathBuilder);
        }

        /// <summary>
        /// Writes the pick into unit.AttackUnit, or sets it to null when nothing qualifies. Hunter
        /// mode takes the candidate with the shortest fire-position path; otherwise the pick is
        /// random, weighted toward short paths and low Hp.
        /// </summary>
        public static IUnit FindNextTarget(IUnit unit, bool hunterMode, IPathBuilder pb)
        {
            IUnit[] side = IgSingletonMonoBehaviour<IgAi>.i.getUnitsBySide(IgUnit.Side.Team1);

            if (side == null || side.Length == 0)
            {
                unit.AttackUnit = null;
                return null;
            }

            // A stored AttackUnit that is alive on Team1 is returned without the hunt filter
            // below.
            for(int i=0; i<side.Length; ++i)
            {
                if (side[i].IgUnit == unit.AttackUnit && !side[i].IsDead)
                {
                    return side[i];
                }
            }

            IUnit[] candidates = new IUnit[0];
            int[] pathLengths = new int[0];

            const float differenceWait = 0.1f;
            const float oneCellWait = 1.5f;
            const float healthWait = 0.01f;

            float probSum = 0f;

            for (int i = 0; i < side.Length; ++i)
            {
                bool allowHunt = IgDatabase.IsUnitAlly(side[i].IgUnit.statId);
                // && binds tighter than ||. Hunter mode accepts ally units only, and non-hunter
                // mode accepts only non-ally Console-class units.
                allowHunt = allowHunt && hunterMode || !allowHunt && !hunterMode && side[i].IgUnit.parms.clas == IgUnit.Class.Console;

                if (!allowHunt || side[i].IsDead || side[i].IgUnit.originalSide != IgUnit.Side.Team1)
                {
                    continue;
                }

                IgCombat.PathDetails path = pb.BuildPathToFirePosition(unit, side[i]);

                if (path != null)
                {
                    IgUtils.ArrayAppend(ref candidates, side[i]);
                    IgUtils.ArrayAppend(ref pathLengths, path.path.Length);

                    if (!hunterMode)
                    {
                        //weighted

                        probSum += 1f / (differenceWait + oneCellWait * path.path.Length + healthWait * side[i].Hp);
                    }
                }
            }

            if (candidates.Length == 0)
            {
                unit.AttackUnit = null;
                return null;
            }

            int chosenIndex = 0;

            if (hunterMode)
            {
                //chosen by minimum value
                chosenIndex = IgUtils.ArrayMinIndex(pathLengths, (x, y) => { return x - y; });
            }
            else
            {
                //weighted
                float prob = UnityEngine.Random.Range(0f, probSum);
                // Rebuilds the same cumulative sum and picks the first candidate at which it
                // reaches the random value.
                probSum = 0f;

                for(int i=0; i<pathLengths.Length; ++i)
                {
                    probSum += 1f / (differenceWait + oneCellWait * pathLengths[i] + healthWait * candidates[i].Hp);

                    if(probSum >= prob)
                    {
                        chosenIndex = i;
                        break;
                    }
                }
            }

            unit.AttackUnit = candidates[chosenIndex].IgUnit;
            return candidates[chosenIndex];
        }

        protected virtual System.Collections.Generic.IEnumerable<IUnit> FindTargets()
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
            // Keeps only ally units, matching the units hunter mode accepts as candidates.
            IgUtils.ArrayRemoveIf(ref result, obj => !IgDatabase.IsUnitAlly(obj.IgUnit.statId));
            return result;
        }
    }
}
