using UnityEngine;
using LORROTEC.FendeTia.Ai;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;

namespace LORROTEC.FendeTia.AI.Units
{
	/// <summary>
	/// The AI's view of a combat unit (IgUnit): its numbers, its AI settings, which are read from
	/// and written to the IgUnit so that mission scripts and saves share them, and the orders the AI
	/// gives it, carried out through the battle (IgCombat).
	/// </summary>
	public class Unit : IUnit
	{
		private readonly IgUnit unit;
		private readonly int id;

		public Unit ( IgUnit unit, int id )
		{
			this.unit = unit;
			this.id = id;
		}

		private static IgCombat combat
		{
			get { return IgSingletonMonoBehaviour<IgCombat>.i; }
		}

		private IgSkill primary
		{
			get { return unit.parms != null ? unit.parms.primary : null; }
		}

		/// <summary>
		/// How far the unit sees, in world units on the ground plane: the AI's sight range, or the
		/// range of the unit's primary skill when that is longer.
		/// </summary>
		public static float CalculateVisibilityRange ( IgUnit unit )
		{
			int cells = AiSettings.Instance.VisibilityRange;
			if (unit != null && unit.parms != null && unit.parms.primary != null)
				cells = Mathf.Max(cells, unit.parms.primary.range);
			return cells * IgSingletonMonoBehaviour<IgGrid>.i.cellSize;
		}

		public int Id { get { return id; } }
		public Vector3 Position { get { return unit.position; } }
		public IgCoord Coord { get { return unit.coord; } }
		public float Angle { get { return unit.angle; } }
		public int Ap { get { return unit.ap; } }
		public int MaxAp { get { return unit.maxAp; } }
		public int Hp { get { return unit.health; } }
		public int MaxHp { get { return unit.maxHealth; } }
		public int Armor { get { return unit.actualArmor; } }
		public int MaxArmor { get { return unit.maxArmor; } }
		public bool IsDead { get { return unit == null || unit.dead; } }
		public IgUnit IgUnit { get { return unit; } }
		public IgUnit.Side Side { get { return unit.side; } }
		public string PrimaryAttackName { get { return primary != null ? primary.id : null; } }
		public IgUnit.Class UnitClass { get { return unit.parms != null ? unit.parms.clas : IgUnit.Class.Everyman; } }
		public int ActionPriority { get { return unit.actionPriority; } }
		public string StatId { get { return unit.statId; } }
		public int MoveCost { get { return unit.moveCost; } }

		/// <summary>
		/// Cells the unit can still walk this turn; a unit that moves for free walks as far as it
		/// likes.
		/// </summary>
		public int MovementDistanceAvailable
		{
			get
			{
				if (unit.isStationary)
					return 0;
				return MoveCost > 0 ? Ap / MoveCost : int.MaxValue;
			}
		}

		public int MaxMovementDistance
		{
			get
			{
				if (unit.isStationary)
					return 0;
				return MoveCost > 0 ? MaxAp / MoveCost : int.MaxValue;
			}
		}

		public int PrimaryAttackCost { get { return SkillCost(primary); } }
		public int SecondaryACost { get { return SkillCost(unit.parms != null ? unit.parms.secondaryA : null); } }
		public int SecondaryBCost { get { return SkillCost(unit.parms != null ? unit.parms.secondaryB : null); } }
		public int PrimaryAttackRange { get { return primary != null ? primary.range : 0; } }

		/// <summary>
		/// How far the unit can strike this turn: the cells it can walk and still fire, plus the
		/// range of its primary skill.
		/// </summary>
		public int TurnAttackRange { get { return primary != null ? unit.availableStepsForAttack + primary.range : 0; } }

		public float VisibilityRange { get { return CalculateVisibilityRange(unit); } }
		public float AudibilityRange { get { return AiSettings.Instance.AudibilityRange * IgSingletonMonoBehaviour<IgGrid>.i.cellSize; } }
		public BehaviourType BehaviourType { get { return unit.behaviourType; } }
		public bool DummyMode { get { return unit.dummyMode; } }
		public IgUnit AttackUnit { get; set; }
		public IgUnit.Class PriorityAttackClass { get { return unit.PriorityAttackClass; } }
		public string Squad { get { return unit.squad; } }

		public PerceptionState PerceptionState
		{
			get { return unit.perceptionState; }
			set { unit.perceptionState = value; }
		}

		public IgPatrolRoute Route
		{
			get { return unit.personalRoute; }
			set { unit.personalRoute = value; }
		}

		public IgDestinationPoints DestinationPoints
		{
			get { return unit.destinationPoints; }
			set { unit.destinationPoints = value; }
		}

		private static int SkillCost ( IgSkill skill )
		{
			return skill != null ? skill.actualUseCost : 0;
		}

		private IgSkill SkillByType ( IgSkill.Type type )
		{
			if (unit.parms == null)
				return null;
			switch (type)
			{
				case IgSkill.Type.Primary: return unit.parms.primary;
				case IgSkill.Type.SecondaryA: return unit.parms.secondaryA;
				case IgSkill.Type.SecondaryB: return unit.parms.secondaryB;
				case IgSkill.Type.Mortal: return unit.parms.mortal;
				default: return null;
			}
		}

		/// <summary>
		/// A lasting effect on the unit that keeps hurting it (fire).
		/// </summary>
		public bool IsBurning ()
		{
			return combat.CheckSkillEffect(unit, e => e.skill != null && e.skill.isContinuous && e.skill.actualTargetDamage > 0);
		}

		public bool IsInPanic ()
		{
			return combat.CheckSkillEffect(unit, e => e.skill != null && e.skill.isPanic);
		}

		public bool IsInSmoke ()
		{
			return AiUtils.IsInSmoke(Coord);
		}

		public bool IsInNonAISmoke ()
		{
			return AiUtils.IsInNonAISmoke(Coord);
		}

		/// <summary>
		/// The unit's primary skill hits through smoke.
		/// </summary>
		public bool IgnoreSmoke ()
		{
			return primary != null && primary.targetIgnoreSmoke;
		}

		/// <summary>
		/// Puts the unit under active AI control.
		/// </summary>
		public void Activate ()
		{
			unit.activeAIMode = true;
		}

		public bool IsBusy ()
		{
			return unit.IsBusy();
		}

		public bool TryToFollowPath ( IgCombat.PathDetails pathDetails )
		{
			if (pathDetails == null || !pathDetails.IsValid() || pathDetails.unit != unit)
				return false;
			combat.TryFollowPath(unit, pathDetails);
			return unit.IsBusy();
		}

		public void InterruptFollowPath ()
		{
			unit.InterruptFollowPath();
		}

		public void LookAt ( Vector3 pos )
		{
			unit.FaceTarget(pos);
		}

		public bool CheckNoObstacles ( IUnit otherUnit )
		{
			return otherUnit != null && IgCombat.CheckVisibility(unit, otherUnit.IgUnit);
		}

		public bool CheckNoAIObstacles ( IUnit otherUnit )
		{
			return otherUnit != null && IgCombat.CheckAIVisibility(unit, otherUnit.IgUnit);
		}

		private float DistanceTo ( IUnit otherUnit )
		{
			Vector3 d = otherUnit.Position - Position;
			d.y = 0f;
			return d.magnitude;
		}

		/// <summary>
		/// The other unit is within sight range and not hidden from the AI.
		/// </summary>
		public bool CheckInVisibilityRange ( IUnit otherUnit )
		{
			if (otherUnit == null || otherUnit.IgUnit == null)
				return false;
			return DistanceTo(otherUnit) < VisibilityRange && CheckNoAIObstacles(otherUnit);
		}

		public bool CheckInAudibilityRange ( IUnit otherUnit )
		{
			return otherUnit != null && otherUnit.IgUnit != null && DistanceTo(otherUnit) < AudibilityRange;
		}

		public bool CheckInAttackRange ( IUnit otherUnit )
		{
			return primary != null && otherUnit != null && combat.CheckSkillRange(primary, Coord, otherUnit.IgUnit);
		}

		private IgCombat.CantUseSkill CheckPrimary ( IUnit target )
		{
			IgCoord cell = primary.zone == IgSkill.Zone.Custom_Single ? target.Coord : IgCoord.invalid;
			return combat.CanUseSkill(primary, target.IgUnit, cell);
		}

		public bool CanAttackNow ( IUnit target )
		{
			if (primary == null || target == null || target.IsDead || IsDead)
				return false;
			return CheckPrimary(target) == IgCombat.CantUseSkill.None;
		}

		/// <summary>
		/// The primary skill reaches the target from where the unit stands, whatever its points and
		/// cooldown.
		/// </summary>
		public bool CanAttackFromHere ( IUnit target )
		{
			if (primary == null || target == null || target.IsDead || IsDead)
				return false;
			int issues = (int)CheckPrimary(target) & ~((int)IgCombat.CantUseSkill.NotEnoughAP | (int)IgCombat.CantUseSkill.Cooldown);
			return issues == 0;
		}

		public bool TryAttack ( IUnit target, IgSkill.Type skillType )
		{
			IgSkill skill = SkillByType(skillType);
			if (skill == null || target == null)
				return false;
			IgCoord cell = skill.zone == IgSkill.Zone.Custom_Single ? target.Coord : IgCoord.invalid;
			return combat.TryUseSkill(skill, target.IgUnit, cell);
		}

		public bool TryAttack ( IgCoord pos, IgSkill.Type skillType )
		{
			IgSkill skill = SkillByType(skillType);
			return skill != null && combat.TryUseSkill(skill, pos);
		}

		public bool TryAttack ( IgCoord[] positions, IgSkill.Type skillType )
		{
			IgSkill skill = SkillByType(skillType);
			return skill != null && positions != null && positions.Length > 0 && combat.UseSkill(skill, positions);
		}

		/// <summary>
		/// Uses a skill on the unit itself (one that needs no target); with setupCamera the camera
		/// looks at the unit first.
		/// </summary>
		public bool TryUseSkill ( IgSkill skill, bool setupCamera )
		{
			if (skill == null)
				return false;
			if (setupCamera && !combat.turboMode && !IgSingletonMonoBehaviour<IgGame>.i.IsBlockedAICamera(unit))
				IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraLookAt(unit.gameObject));
			return combat.TryUseSkill(skill, unit);
		}

		public IgZone GetSkillCustomZone ( string skillId )
		{
			return unit.GetSkillCustomZone(skillId);
		}

		public void SetSkillCustomZone ( string skillId, IgZone zone )
		{
			unit.SetSkillCustomZone(skillId, zone);
		}

		public void DrawGizmos ()
		{
			if (AttackUnit != null)
				IgDebugDraw.Line(Position, AttackUnit.position, Color.red);
			IgDebugDraw.Circle(Position, VisibilityRange, 32, Color.yellow);
		}

		public bool InSameSquad ( IUnit other )
		{
			return other != null && !string.IsNullOrEmpty(Squad) && Squad == other.Squad;
		}
	}
}
