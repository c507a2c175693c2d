/*
 * Chases a target chosen by Hunter.FindNextTarget with hunterMode false. Going by that method's
 * filter, this is a weighted random pick among reachable non-ally Console-class units on Team1.
 * The unit attacks when it can; otherwise it moves to a fire position. If no such move exists, it
 * borrows a StraightforwardAttack behaviour for a single action, at most once per turn.
 */
using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class Depredator : AbstractBehaviour, IServiceCreator
    {
        [DoNotSerialize]
        private IPathBuilder _pathBuilder;
        [DoNotSerialize]
        private IServiceLocator _locator;

        /// <summary>
        /// Reset by OnNewTurn; once true, calls that cannot attack return null for the rest of the
        /// turn.
        /// </summary>
        [Serialize]
        private bool wasDropAction = false;

        public Depredator()
        {
        }

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.Depredator; }
        }

        public override void Init(IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
            _locator = locator;
        }

        [DoNotSerialize]
        public override UnitAi UnitAi
        {
            set
            {
                // Picks the first target as soon as an owner is assigned, which relies on Init
                // having set _pathBuilder beforehand.
                base.UnitAi = value;
                if (value != null)
                {
                    CurrentTarget = Hunter.FindNextTarget(value.Unit, false, _pathBuilder);
                }
            }
        }

        [Serialize]
        public IUnit CurrentTarget { get; private set; }

        public override void OnNewTurn()
        {
            base.OnNewTurn();
            wasDropAction = false;
        }

        public override IAiAction SelectAction()
        {
            var u = UnitAi.Unit;
            // A target that dies or was never found is replaced on the next selection.
            if (CurrentTarget == null || CurrentTarget.IsDead)
            {
                CurrentTarget = Hunter.FindNextTarget(u, false, _pathBuilder);
            }
            if (CurrentTarget == null) return null;

            if (u.CanAttackNow(CurrentTarget))
            {
                var act = ActionFactory.CreateAttackTargetAction(u, CurrentTarget, IgSkill.Type.Primary);
                if (act == null || !act.IsAvaliableAction) return null;
                return act;
            }

            if (wasDropAction) return null;

            if (u.Ap < u.MoveCost)
            {
                return null;
            }

            var action = StraightForwardAttack.MoveToFirePosition(u, CurrentTarget, null, _pathBuilder);
            if (action == null || !action.IsAvaliableAction)
            {
                // The fallback is tried only when the unit can still afford a primary attack.
                if (u.Ap < u.PrimaryAttackCost)
                {
                    return null;
                }
                wasDropAction = true;
                var behaviourFactory = _locator.FindService<IBehaviourFactory>();
                if (behaviourFactory == null) return null;
                var hbehaviour = behaviourFactory.CreateBehaviourByType(BehaviourType.StraightforwardAttack);
                if (hbehaviour == null) return null;
                // Temporarily hands the owner to a StraightforwardAttack behaviour to obtain one
                // action. The owner is captured before ClearUnitAi, because UnitAi reads null
                // afterwards; clearing is needed so ChangeBehaviour(this) can assign the owner
                // back without the already-initialized exception.
                UnitAi.ChangeBehaviour(hbehaviour);
                action = UnitAi.Behaviour.SelectAction();
                var owner = UnitAi;
                ClearUnitAi();
                owner.ChangeBehaviour(this);

                if (action == null || !action.IsAvaliableAction)
                {
                    return null;
                }
            }
            return action;
        }

        /// <summary>
        /// Same gathering as in AttackFromSmoke: squad targets or perceived targets, plus
        /// CurrentTarget if missing.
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
