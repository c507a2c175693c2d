using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Runs the challenges. Their definitions come from the data file ChallengesFile (a list of
/// entries for IgChallenge.Create). The profile holds up to CURRENT_CHALLENGES_NUM current
/// challenges; free slots are filled at random with available challenges that are neither current
/// nor complete. In a mission with challenges enabled, the first current challenges (as many as the
/// mission allows) are tracked: every game event goes to their codes, and a challenge completes
/// when its progress reaches its condition within the mission, or fails when its code says so. A
/// completed challenge is added to the profile's complete ones and its score to the challenge
/// points. Completions and failures are announced (onChallengeComplete, onChallengeFailed) one per
/// frame, or all at once by FlushEvents; the manager is idle when none is waiting.
/// </summary>
[SaveGameSerialize]
public class IgChallengesManager : IgSingletonClassic<IgChallengesManager>
{
	public const string ChallengesFile = "Data/Challenges";

	/// <summary>
	/// What the last mission changed.
	/// </summary>
	[SaveGameSerialize]
	public class MissionChanges
	{
		public int challengePoints;
	}

	public event Action<IgChallengeInfo> onChallengeComplete;
	public event Action<IgChallengeInfo> onChallengeFailed;

	[DoNotSerialize]
	IgChallenge[] challenges;

	[Serialize]
	List<IgChallengeInfo> managed = new List<IgChallengeInfo>();

	[Serialize]
	MissionChanges missionChanges;

	[DoNotSerialize]
	readonly Queue<IgChallengeInfo> pending = new Queue<IgChallengeInfo>();

	public IgChallengesManager()
	{
		IgSingletonMonoBehaviourAuto<IgApp>.i.onUpdate += Update;
	}

	IgChallenge[] Challenges
	{
		get
		{
			if (challenges == null)
				challenges = LoadChallenges();
			return challenges;
		}
	}

	static IgChallenge[] LoadChallenges()
	{
		var result = new List<IgChallenge>();
		string text = IgSingletonClassic<IgUpdater>.i.LoadTextResource(ChallengesFile, null);
		var list = MiniJSON.jsonDecode(text) as IList;
		if (list != null)
		{
			foreach (object entry in list)
			{
				var desc = entry as Hashtable;
				if (desc != null)
					result.Add(IgChallenge.Create(desc));
			}
		}
		return result.ToArray();
	}

	IgChallenge FindChallenge(string id)
	{
		return Array.Find(Challenges, x => x.id == id);
	}

	/// <summary>
	/// Challenge ids saved by older versions differ from the current ones only in case.
	/// </summary>
	public static string ConvertOldChallengeId(string id)
	{
		if (string.IsNullOrEmpty(id))
			return id;
		IgChallenge c = Array.Find(i.Challenges, x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
		return c != null ? c.id : id;
	}

	#region profile

	/// <summary>
	/// Drops unknown and complete challenges from the profile's current ones and fills the free
	/// slots.
	/// </summary>
	public void UpdateProfileChallengesList()
	{
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		if (!profile.isCurrentChallengesInited)
			profile.InitCurrentChallenges();
		profile.CleanupCurrentChallenges(id => FindChallenge(id) == null);
		for (int n = 0; n < IgPlayerProfile.CURRENT_CHALLENGES_NUM; ++n)
		{
			if (profile.GetCurrentChallenge(n) != null)
				continue;
			IgChallenge[] free = Challenges.Where(x => IsFree(x.id) && x.IsAvailable()).ToArray();
			if (free.Length == 0)
				break;
			profile.SetCurrentChallenge(n, free[UnityEngine.Random.Range(0, free.Length)].id);
		}
	}

	static bool IsFree(string id)
	{
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		return profile.GetCompleteChallenge(id) == null && profile.GetCurrentChallenge(id) == null;
	}

	/// <summary>
	/// The challenges that are not complete, by score, then by id.
	/// </summary>
	public IEnumerable<IgChallengeInfo> GeSortedtFreeChallenges()
	{
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		return Challenges.Where(x => profile.GetCompleteChallenge(x.id) == null)
			.OrderBy(x => x.score).ThenBy(x => x.id, StringComparer.Ordinal)
			.Select(x => GetChallengeInfo(x.id)).ToArray();
	}

	/// <summary>
	/// The tracked state of a challenge of the running mission, else its state from the profile;
	/// null for an unknown id.
	/// </summary>
	public IgChallengeInfo GetChallengeInfo(string id)
	{
		IgChallengeInfo info = managed.Find(x => x.id == id);
		if (info != null)
			return info;
		IgChallenge c = FindChallenge(id);
		if (c == null)
			return null;
		return new IgChallengeInfo
		{
			id = c.id,
			score = c.score,
			condition = c.condition,
			complete = IgSingletonClassic<IgPlayerProfile>.i.GetCompleteChallenge(c.id) != null,
		};
	}

	public IgChallengeInfo GetChallengeInfo(IgPlayerProfile.Challenge challenge)
	{
		return challenge != null ? GetChallengeInfo(challenge.id) : null;
	}

	/// <summary>
	/// Null when no mission tracked challenges.
	/// </summary>
	public MissionChanges GetMissionChanges()
	{
		return missionChanges;
	}

	#endregion

	#region mission

	public void OnStartMission()
	{
		managed.Clear();
		pending.Clear();
		missionChanges = null;
		if (!IgGame.isInstantiated || !IgGame.i.IsChallengesEnabled())
			return;
		missionChanges = new MissionChanges();
		int count = IgGame.i.NumberEnabledChallenges();
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		for (int n = 0; n < profile.currentChallengesCount && managed.Count < count; ++n)
		{
			IgPlayerProfile.Challenge current = profile.GetCurrentChallenge(n);
			IgChallenge c = current != null ? FindChallenge(current.id) : null;
			if (c == null || profile.GetCompleteChallenge(c.id) != null)
				continue;
			managed.Add(new IgChallengeInfo
			{
				id = c.id,
				score = c.score,
				condition = c.condition,
				currentManaged = true,
				code = c.CreateCode(),
			});
		}
		IgGameEvent.AddHandler(OnDispatchGameEvent);
	}

	/// <summary>
	/// After a saved mission was loaded the tracked challenges came back with it; they listen
	/// again.
	/// </summary>
	public void OnDeserialized()
	{
		pending.Clear();
		if (managed.Count > 0)
			IgGameEvent.AddHandler(OnDispatchGameEvent);
	}

	public void OnEndMission()
	{
		FlushEvents();
		IgGameEvent.RmHandler(OnDispatchGameEvent);
	}

	public void OnDestroyMission()
	{
		IgGameEvent.RmHandler(OnDispatchGameEvent);
		pending.Clear();
		managed.Clear();
	}

	public bool IsIdle()
	{
		return pending.Count == 0;
	}

	public void FlushEvents()
	{
		while (pending.Count > 0)
			Announce(pending.Dequeue());
	}

	void Update()
	{
		if (pending.Count > 0)
			Announce(pending.Dequeue());
	}

	void Announce(IgChallengeInfo info)
	{
		Action<IgChallengeInfo> handler = info.complete ? onChallengeComplete : onChallengeFailed;
		if (handler != null)
			handler(info);
	}

	void OnDispatchGameEvent(IgGameEvent e)
	{
		foreach (IgChallengeInfo info in managed.ToArray())
		{
			if (info.complete || info.failed || info.code == null)
				continue;
			int result = IgGameEvent.Dispatch<int>(info.code, e);
			if (result == IgChallengeCode.Fail)
			{
				info.failed = true;
				pending.Enqueue(info);
			}
			else if (result == IgChallengeCode.Reset)
			{
				info.progress = 0;
			}
			else if (result != 0)
			{
				info.progress += result;
				if (info.progress >= info.condition)
					Complete(info);
			}
		}
	}

	void Complete(IgChallengeInfo info)
	{
		info.complete = true;
		var profile = IgSingletonClassic<IgPlayerProfile>.i;
		profile.AddCompleteChallenge(info.id);
		profile.AddChallengePoints(info.score);
		if (missionChanges != null)
			missionChanges.challengePoints += info.score;
		IgStatistics.ChallengeComplete(info.id, new IgCurrencyConverter.Price());
		pending.Enqueue(info);
	}

	#endregion
}
