namespace LORROTEC.FendeTia.Ai
{
	public static class AiUtils
	{
		/// <summary>
		/// Smoke (a drop object that blocks sight) stands on the cell.
		/// </summary>
		public static bool IsInSmoke ( IgCoord coord )
		{
			return IgSingletonMonoBehaviour<IgCombat>.i.IsNodeVisibilityBlocked(coord);
		}

		/// <summary>
		/// The smoke on the cell does not hide it from the AI (only AI-blocking smoke does).
		/// </summary>
		public static bool IsInNonAISmoke ( IgCoord coord )
		{
			return IsInSmoke(coord) && !IgSingletonMonoBehaviour<IgCombat>.i.IsNodeAIVisibilityBlocked(coord);
		}
	}
}
