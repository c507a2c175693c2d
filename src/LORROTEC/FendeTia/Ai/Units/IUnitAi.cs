using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Roles;

namespace LORROTEC.FendeTia.Ai.Units
{
	/// <summary>
	/// The AI of one unit: what it knows (Perception), what it does (Behaviour), the squad it
	/// belongs to and its part in it.
	/// </summary>
	public interface IUnitAi
	{
		IUnit				Unit		{ get; }
		IBehaviour			Behaviour	{ get; }
		Perception			Perception	{ get; }
		ISquad				Squad		{ get; set; }
		PatrolMemberRole	Role		{ get; set; }

		/// <summary>
		/// The unit's turn starts.
		/// </summary>
		void OnNewTurn ();
		/// <summary>
		/// The unit's next action this turn, or null when it has done all it will.
		/// </summary>
		IAiAction SelectAction ();
		void OnActionFinished ( IAiAction action );
	}
}
