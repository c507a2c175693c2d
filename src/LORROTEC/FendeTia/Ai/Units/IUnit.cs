/*
 * AI-side view of a combat unit, serialized as an interface: read-only stats such as position, AP,
 * HP, armor, ranges and attack costs, the backing IgUnit, and settable AI state (attack target,
 * perception, route, destination points). Queries compare this unit with another IUnit for sight,
 * hearing, obstacles and attack range; actions such as following a path, attacking or using a
 * skill return a bool result.
 */
using UnityEngine;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.Ai.Units.Behaviours;

namespace LORROTEC.FendeTia.AI.Units
{
	[SaveGameSerializeInterface]
	public interface IUnit
	{
		int					Id							{ get; }
		Vector3				Position					{ get; }
		IgCoord				Coord						{ get; }
		float				Angle						{ get; }
		int					Ap							{ get; }
		int					MaxAp						{ get; }
		int					Hp							{ get; }
		int					MaxHp						{ get; }
		int					Armor						{ get; }
		int					MaxArmor					{ get; }
		bool				IsDead						{ get; }
		IgUnit				IgUnit						{ get; }
		IgUnit.Side			Side						{ get; }
		string				PrimaryAttackName			{ get; }
		IgUnit.Class		UnitClass					{ get; }
		int					ActionPriority				{ get; }
		string				StatId						{ get; }
		int					MoveCost					{ get; }
		int					MovementDistanceAvailable	{ get; }
		int					MaxMovementDistance			{ get; }
		int					PrimaryAttackCost			{ get; }
		int					SecondaryACost				{ get; }
		int					SecondaryBCost				{ get; }
		int					PrimaryAttackRange			{ get; }
		int					TurnAttackRange				{ get; }
		float				VisibilityRange				{ get; }
		float				AudibilityRange				{ get; }
		BehaviourType		BehaviourType				{ get; }
		bool				DummyMode					{ get; }
		IgUnit				AttackUnit					{ get; set; }
		IgUnit.Class		PriorityAttackClass			{ get; }
		string				Squad						{ get; }
		PerceptionState		PerceptionState				{ get; set; }
		IgPatrolRoute		Route						{ get; set; }
		IgDestinationPoints	DestinationPoints			{ get; set; }

		bool IsBurning ();
		bool IsInPanic ();
		bool IsInSmoke ();
		bool IsInNonAISmoke ();
		bool IgnoreSmoke ();
		void Activate ();
		bool IsBusy ();
		/// <summary>
		/// Takes a path of the IgCombat.PathDetails type that IPathBuilder returns.
		/// </summary>
		bool TryToFollowPath ( IgCombat.PathDetails pathDetails );
		void InterruptFollowPath ();
		void LookAt ( Vector3 pos );
		bool CheckNoObstacles ( IUnit otherUnit );
		bool CheckNoAIObstacles ( IUnit otherUnit );
		bool CheckInVisibilityRange ( IUnit otherUnit );
		bool CheckInAudibilityRange ( IUnit otherUnit );
		bool CheckInAttackRange ( IUnit otherUnit );
		bool CanAttackNow ( IUnit target );
		bool CanAttackFromHere ( IUnit target );
		/// <summary>
		/// Attack overloads aim the given skill type at a unit, a cell coordinate or a set of
		/// coordinates.
		/// </summary>
		bool TryAttack ( IUnit target, IgSkill.Type skillType );
		bool TryAttack ( IgCoord pos, IgSkill.Type skillType );
		bool TryAttack ( IgCoord[] positions, IgSkill.Type skillType );
		bool TryUseSkill ( IgSkill skill, bool setupCamera );
		/// <summary>
		/// Custom skill zones are read and stored per skill id.
		/// </summary>
		IgZone GetSkillCustomZone ( string skillId );
		void SetSkillCustomZone ( string skillId, IgZone zone );
		void DrawGizmos ();
		bool InSameSquad ( IUnit unit );
	}
}
