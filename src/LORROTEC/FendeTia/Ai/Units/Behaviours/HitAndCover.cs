/*
 * Resolves a path builder and logger in Init, but SelectAction always returns null, so this
 * behaviour never acts; BehaviourFactory has no case for its type.
 */
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class HitAndCover : AbstractBehaviour
    {
        [Serialize]
        private IPathBuilder _pathBuilder;
        [Serialize]
        private ILogger _logger;

        public HitAndCover()
        {
            
        }

        // Properties

        public override BehaviourType BehaviourType
        {
            get { return BehaviourType.HitAndCover; }
        }

        public override void Init(Services.IServiceLocator locator)
        {
            base.Init(locator);
            _pathBuilder = locator.FindService<IPathBuilder>();
            _logger = locator.FindService<ILogger>();
        }

        public override IAiAction SelectAction()
        {
            return null;
        }
    }
}
