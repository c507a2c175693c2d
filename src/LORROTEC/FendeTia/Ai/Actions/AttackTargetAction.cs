/*
 * Whether the attack can be given is decided by IsAvaliableAction, which the base Execute checks
 * first. Start then points the camera, records the target on the unit and tries the attack, and
 * the base Update ends the action once the unit and the battle are idle.
 */
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Actions
{
	/// <summary>
	/// Attacks a unit with the skill of one of the attacker's slots; it is over once the attack,
	/// the return fire and everything the hit set off have been played.
	/// </summary>
	public class AttackTargetAction : AbstractAction
	{
		private readonly IUnit target;
		private readonly IgSkill.Type skillType;

		public AttackTargetAction ( IUnit unit, IUnit target, IgSkill.Type skillType )
			: base(unit)
		{
			this.target = target;
			this.skillType = skillType;
		}

		private IgSkill Skill
		{
			get
			{
				IgUnitParams parms = Unit.IgUnit.parms;
				if (parms == null)
					return null;
				switch (skillType)
				{
					case IgSkill.Type.Primary: return parms.primary;
					case IgSkill.Type.SecondaryA: return parms.secondaryA;
					case IgSkill.Type.SecondaryB: return parms.secondaryB;
					// Any other skill type gives no skill, which makes the action unavailable.
					default: return null;
				}
			}
		}

		public override bool IsAvaliableAction
		{
			get
			{
				if (target == null || target.IsDead || Unit.IsDead || Unit.IsBusy())
					return false;
				// Primary attacks use the unit's own check; the other slots go through the
				// battle's skill check, where any reason not to use the skill means unavailable.
				if (skillType == IgSkill.Type.Primary)
					return Unit.CanAttackNow(target);
				IgSkill skill = Skill;
				if (skill == null)
					return false;
				// Only a single-cell custom zone aims at a cell, the target's; other zones pass
				// IgCoord.invalid.
				IgCoord cell = skill.zone == IgSkill.Zone.Custom_Single ? target.Coord : IgCoord.invalid;
				return IgSingletonMonoBehaviour<IgCombat>.i.CanUseSkill(skill, target.IgUnit, cell) == IgCombat.CantUseSkill.None;
			}
		}

		protected override bool Start ()
		{
			if (CameraAllowed)
				IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraLookAt(Unit.IgUnit.gameObject), new IgCameraUserControl());
			// The target is recorded before the attack is tried; a false result makes Execute mark
			// the action Interrupted.
			Unit.AttackUnit = target.IgUnit;
			return Unit.TryAttack(target, skillType);
		}

		public override void DrawGizmos ()
		{
			if (target != null && !target.IsDead)
				IgDebugDraw.Line(Unit.Position, target.Position, UnityEngine.Color.red);
		}
	}
}
