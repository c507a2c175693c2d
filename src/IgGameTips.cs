/*
 * Describes a single tip and builds tip arrays for three cases: starting a mission, continuing one
 * by name, and returning after a result. Each builder asks IgGameTipsManager.SelectTips for tips
 * that match the mission, difficulty, flag value and team. It then puts a Skills-type entry with
 * no id or icon at the front.
 */
using UnityEngine;
using System;

public class IgGameTips
{
	public enum Type
	{
		Small = 0,
		Big = 1,
		Skills = 2,
		Items = 3,
		None = 4,
	};

	public IgLocalizationTag id;
	public Type type;
	public string icon;
	/// <summary>
	/// Defaults to always available; since the field is public, a tip can be given its own
	/// condition.
	/// </summary>
	public Func<bool> isAvailable = () => true;

	public static IgGameTips[] GetTipsForStartMission(IgMissionParameters _params)
	{
		IgGameTips[] gameTips = IgSingletonClassic<IgGameTipsManager>.i.SelectTips(_params.mission, _params.difficulty, IgGameTipsManager.START, _params.team);
		IgUtils.ArrayPushFront(ref gameTips, new IgGameTips{ type = Type.Skills });
		return gameTips;
	}

	public static IgGameTips[] GetTipsForContinueMission(string missionName)
	{
		IgDatabase.Mission mission = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(missionName);
		// Only the mission name is known here, so selection uses EASY difficulty and no team.
		IgGameTips[] gameTips = IgSingletonClassic<IgGameTipsManager>.i.SelectTips(mission, IgMissionDifficulty.EASY, IgGameTipsManager.CONT, null);
		IgUtils.ArrayPushFront(ref gameTips, new IgGameTips{type = Type.Skills});
		return gameTips;
	}

	public static IgGameTips[] GetTipsForMainMenu(IgMissionParameters _params, IgGameState result)
	{
		// A null parameter set gives null rather than an array holding only the Skills entry.
		if(_params == null)
			return null;

		// Flags are combined with OR: DEFEAT gives EXIT | DEFEAT, SURRENDER gives EXIT |
		// SURRENDER, and any other result keeps EXIT alone.
		int startId = IgGameTipsManager.EXIT;

		switch (result) {
		case IgGameState.DEFEAT:
			startId |= IgGameTipsManager.DEFEAT;
			break;
		case IgGameState.SURRENDER:
			startId |= IgGameTipsManager.SURRENDER;
			break;
		}

		IgGameTips[] gameTips = IgSingletonClassic<IgGameTipsManager>.i.SelectTips(_params.mission,
		                                                                        _params.difficulty,
		                                                                        startId,
		                                                                        _params.team);
		IgUtils.ArrayPushFront(ref gameTips, new IgGameTips { type = Type.Skills });
		return gameTips;
	}
}
