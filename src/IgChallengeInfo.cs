/// <summary>
/// The state of one challenge as the challenges manager reports it. currentManaged is set for the
/// challenges tracked in the running mission, which also carry their code and progress.
/// </summary>
[SaveGameSerialize]
public class IgChallengeInfo
{
	public string id;
	public int score;
	/// <summary>
	/// Progress needed to complete the challenge within one mission.
	/// </summary>
	public int condition;
	public int progress;
	public bool complete;
	public bool failed;
	public bool currentManaged;
	public IgChallengeCode code;

	public IgLocalizationTag name
	{
		get { return IdToName(id); }
	}

	public IgLocalizationTag description
	{
		get { return IdToDesc(id); }
	}

	public static IgLocalizationTag IdToName(string id)
	{
		return new IgLocalizationTag("NAME_CHALLENGE_" + id.ToUpper());
	}

	public static IgLocalizationTag IdToDesc(string id)
	{
		return new IgLocalizationTag("DESC_CHALLENGE_" + id.ToUpper());
	}
}
