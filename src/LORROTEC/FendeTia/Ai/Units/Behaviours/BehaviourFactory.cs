/*
 * Maps a BehaviourType to a behaviour by asking the service locator for the matching class. Init
 * must run before use, because every lookup goes through the stored locator. Types without a case,
 * such as HitAndCover, throw an AiException.
 */
using LORROTEC.FendeTia.Ai.Services;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    public class BehaviourFactory : IInitializableService, IBehaviourFactory
    {
        private IServiceLocator _locator;

        public void Init(IServiceLocator locator)
        {
            _locator = locator;
        }

        public IBehaviour CreateBehaviourByType(BehaviourType behaviourType)
        {
            switch (behaviourType)
            {
                case BehaviourType.StraightforwardAttack:
                    return _locator.FindService<StraightForwardAttack>();
                case BehaviourType.ProtectPosition:
                    return _locator.FindService<ProtectPosition>();
                case BehaviourType.Panic:
                    return _locator.FindService<Panic>();
                case BehaviourType.Patrol:
                    return _locator.FindService<Patrol>();
                case BehaviourType.FollowLeader:
                    // FollowLeader is served by the Follow class.
                    return _locator.FindService<Follow>();
                case BehaviourType.InvestigateSuspiciousPoint:
                    return _locator.FindService<InvestigateSuspiciousPoint>();
                case BehaviourType.InvestigateBeacon:
                    return _locator.FindService<InvestigateBeacon>();
                case BehaviourType.MoveToDestinationPoint:
                    return _locator.FindService<MoveToDestinationPoint>();
                case BehaviourType.Depredator:
                    return _locator.FindService<Depredator>();
                case BehaviourType.Hunter:
                    return _locator.FindService<Hunter>();
                case BehaviourType.Otello:
                    return _locator.FindService<Otello>();
                case BehaviourType.ReturnToPosition:
                    return _locator.FindService<ReturnToPosition>();
                case BehaviourType.AttackFromSmoke:
                    return _locator.FindService<AttackFromSmoke>();
                case BehaviourType.OpenDoor:
                    return _locator.FindService<OpenDoor>();
                default:
                    throw new AiException("Unsupported behaviour type: " + behaviourType);
            }
        }
    }
}
