/*
 * Base for unit behaviours. It holds the owning UnitAi, which is serialized and can be assigned
 * only once until ClearUnitAi resets it. It also holds an ActionFactory and logger, which are
 * static and shared by every behaviour instance.
 */
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public abstract class AbstractBehaviour : IInitializableService, IBehaviour
    {
        [Serialize]
        private UnitAi _unit;

        public abstract BehaviourType BehaviourType { get; }
        public abstract IAiAction SelectAction();

        protected AbstractBehaviour()
        {
        }

        public void ClearUnitAi()
        {
            _unit = null;
        }

        [DoNotSerialize]
        public virtual UnitAi UnitAi
        {
            protected get { return _unit; }
            // Throws when an owner is already set; to move a behaviour to another owner, call
            // ClearUnitAi first.
            set
            {
                if (_unit != null)
                {
                    throw new AiException("Behaviour already initialized!");
                }
                _unit = value;
            }
        }

        public virtual void OnNewTurn()
        {
        }

        public virtual void OnActionInterrupted(IAiAction action)
        {
        }

        [DoNotSerialize]
        protected static ActionFactory ActionFactory { get; set; }

        [DoNotSerialize]
        protected static ILogger Logger { get; set; }

        /// <summary>
        /// The statics are filled from the first locator that provides them, and later locators
        /// never replace them.
        /// </summary>
        public virtual void Init(IServiceLocator locator)
        {
            if (ActionFactory == null)
            {
                ActionFactory = locator.FindService<ActionFactory>();
            }
            if (Logger == null)
            {
                Logger = locator.FindService<ILogger>();
            }
        }
    }
}
