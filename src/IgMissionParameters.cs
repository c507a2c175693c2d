using System.Linq;
using Serialization;

public class IgMissionDifficultyLim { public readonly static IgMissionDifficulty min = IgMissionDifficulty.CASUAL, max = IgMissionDifficulty.HARD; }

//!< may be used for collections indexing 
// implementation supports easy retrieving actual difficulty and printing as string 
public class IgMissionDifficultyIndex
{
    /// <summary>
    /// Number of difficulty levels from min to max inclusive, for sizing arrays indexed by
    /// IgMissionDifficultyIndex.
    /// </summary>
    public static readonly int Count = (int)IgMissionDifficultyLim.max - (int)IgMissionDifficultyLim.min + 1;

    int idx;
    public IgMissionDifficultyIndex(int i) { idx = i; }
    public override string ToString()
    {
        return idx.ToString();
    }
    public static implicit operator int(IgMissionDifficultyIndex i) { return i.idx; }
    /// <summary>
    /// The index is relative to min: index 0 is CASUAL, and casting back subtracts min again.
    /// </summary>
    public static explicit operator IgMissionDifficulty(IgMissionDifficultyIndex i) { return (IgMissionDifficulty)((int)i + (int)IgMissionDifficultyLim.min); }
    public static explicit operator IgMissionDifficultyIndex(IgMissionDifficulty d) { return new IgMissionDifficultyIndex((int)d - (int)IgMissionDifficultyLim.min); }
}

[SaveGameSerialize]
public class IgMissionParameters
{
    [DoNotSerialize] // имя и другая инфа о миссии хранится в базе данных
    public IgDatabase.Mission mission;
    [Serialize] public IgMissionDifficulty difficulty = IgMissionDifficultyLim.min;
	[Serialize] public IgUnitDesc[] team;
	[Serialize] public string specialVariant; //!< passed from variant switcher in level editor

    [DoNotSerialize] public bool debugStart;
    [DoNotSerialize] public bool onRestart; // сохранить игровое сохранение при повторном запуске миссии
	[DoNotSerialize] public int seed; // генератор случайных чисел для консистентности. можно поставить для репитаблевости сюжета, но по умолчанию не ставим ибо бесполезно.

    public void SetupTeam()
    {
        // The mission's own team is used only when fixed team mode is on and a team is defined;
        // otherwise the profile team is used.
        if (mission != null && mission.FixedTeamMode() && mission.HasFixedTeam())
        {
            team = IgSingletonClassic<IgPlayerProfile>.i.MakeTeamDesc(mission.team);
        }
        else
        {
            team = IgSingletonClassic<IgPlayerProfile>.i.MakeTeamDesc(IgSingletonClassic<IgPlayerProfile>.i.team);
        }
    }
	
	public void SetupDefaultTeam()
	{
		team = IgSingletonClassic<IgPlayerProfile>.i.MakeTeamDesc(new []{"CHA_Assault_1", "CHA_Sniper_1", "CHA_Grenade_1"});
	}

    public bool IsTeamEmpty()
    {
        // Counts as empty when every slot is null or has no statId, not only when the array is
        // empty.
        return team == null || team.Length == 0 || team.All(x => x == null || string.IsNullOrEmpty(x.statId));
    }
}
