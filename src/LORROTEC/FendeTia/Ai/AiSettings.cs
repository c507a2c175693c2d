namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// The AI's settings for the running mission: the side it plays, the difficulty (set when the
	/// mission starts) and how far its units see and hear, in cells.
	/// </summary>
	public class AiSettings
	{
		private static readonly AiSettings instance = new AiSettings();

		public static AiSettings Instance
		{
			get { return instance; }
		}

		public IgMissionDifficulty Difficulty = IgMissionDifficulty.NORMAL;
		public IgUnit.Side AiTeam = IgUnit.Side.Team2;
		public int VisibilityRange = 10;
		public int AudibilityRange = 5;
	}
}
