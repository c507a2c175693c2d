using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Roles
{
	/// <summary>
	/// A squad member's part on a patrol: it keeps up with the squad's leader (Follow).
	/// </summary>
	public class PatrolMemberRole
	{
		public PatrolMemberRole ( IUnit leader )
		{
			Leader = leader;
		}

		public IUnit Leader { get; set; }
	}
}
