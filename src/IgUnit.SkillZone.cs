using System;

public partial class IgUnit
{
	/// <summary>
	/// The custom zone of one skill, as set up on a unit model (IgZonesInModel): the cells the skill
	/// reaches, relative to the unit.
	/// </summary>
	[Serializable]
	public class SkillZone
	{
		public string skill;
		public IgZone zone;
	}
}
