/*
 * Computes a turn priority for an AI unit. A non-negative ActionPriority set on the unit always
 * wins; otherwise the result depends on the AI difficulty. On HARD and above it is a class weight
 * plus current Hp, on NORMAL it is the class weight alone, and on easier settings it is the unit
 * Id.
 */
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    public class TurnPriorityCalculator : IInitializableService
    {
        private ILogger _logger;

        public void Init(IServiceLocator locator)
        {
            _logger = locator.FindService<ILogger>();
        }

        /// <summary>
        /// For example, on HARD a Sniper with 30 Hp gets 1000 + 30 = 1030, on NORMAL it gets 1000,
        /// and below NORMAL it gets its Id.
        /// </summary>
        public int GetPriority(IUnit unit)
        {
            if (unit.ActionPriority >= 0)
                return unit.ActionPriority;
            var difficulty = AiSettings.Instance.Difficulty;
            if (difficulty >= IgMissionDifficulty.HARD)
            {
                var priorityByClass = GetPriorityByClass(unit);
                return priorityByClass + unit.Hp;
            }
            if (difficulty >= IgMissionDifficulty.NORMAL)
            {
                return GetPriorityByClass(unit);
            }
            return unit.Id;
        }

        /// <summary>
        /// Fixed weights per class; a class without a case is logged at debug level and gets 10000,
        /// which needs Init to have set the logger.
        /// </summary>
        private int GetPriorityByClass(IUnit unit)
        {
            var clas = unit.UnitClass;
            switch (clas)
            {
                case IgUnit.Class.Scout:
                    return 1;
                case IgUnit.Class.Sniper:
                    return 1000;
                case IgUnit.Class.Assault:
                    return 2000;
                case IgUnit.Class.Grenade:
                    return 3000;
                case IgUnit.Class.Machinegun:
                    return 4000;
                case IgUnit.Class.Suicide:
                    return 10;
                case IgUnit.Class.Boss:
                    return 5000;
                case IgUnit.Class.Everyman:
                case IgUnit.Class.Console:
                    return 100000;
                case IgUnit.Class.Hostage:
                    return 2000;
                case IgUnit.Class.Medico:
                    return 4500;
                default:
                    _logger.Debug("Can't find priority for class " + clas);
                    return 10000;
            }
        }
    }
}
