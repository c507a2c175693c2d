/*
 * Runs a skirmish mission by handing wave and spawn logic to a wave manager, which is either a
 * fixed-round manager or an endless one, and ending the mission when that manager reports a win or
 * a defeat. At init, the mission parameters can switch the mode to INFINITY before the manager is
 * built, so the manager matches the mission variant. The manager is created lazily, and it is
 * rebuilt whenever the selected mode no longer matches its MissionMode. Each turn, DoTurn lets the
 * manager refresh its state and start waves, opens the child spawn doors while units spawn, closes
 * them, and waits for the game to go idle before starting the turn. Update polls the manager's
 * state during combat to trigger victory or defeat.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

[SaveGameCoroutineSerialize]
[RequireComponent( typeof( StoreInformation ) )]
public class IgSkirmishScript : IgMissionScript
{

	private const string ROUND = "ROUND";
	/// <summary>
	/// Compared against the mission parameters' special variant to switch the mode to endless.
	/// </summary>
	private const string INFINITY = "INFINITY";

	public enum SkirmishMode
	{
		ROUND,
		INFINITY
	}

	/// <summary>
	/// The mode, wave count, quality score and curve are inspector settings that are not saved,
	/// while the manager and doors below are saved with the game.
	/// </summary>
	[DoNotSerialize] [SerializeField]
	private SkirmishMode skirmishMode = SkirmishMode.ROUND;
	[Serialize] private IgSkirmishWaveManagerImpl skirmishWaveManagerImpl = null;
	[Serialize] private IgDoor[] spawnDoors = null;
	[SerializeField] [DoNotSerialize]
	private int waveCount = 1;
	[SerializeField] [DoNotSerialize]
	private int passQualityScore = 30;
	[DoNotSerialize] [SerializeField]
	private IgSkirmishMath.IgSkirmishScoreFunc scoreFunc = IgSkirmishMath.IgSkirmishScoreFunc.outSin;

	public IgSkirmishScript.SkirmishMode SelectedSkirmishMode{ 
		get{ 
			return this.skirmishMode;
		}
		set{ 
			// The manager is rebuilt only on a real change, so setting the same mode keeps the
			// current wave and spawn state.
			if(skirmishMode != value){	
				this.skirmishMode = value;
				UpdateWaveManager ();
			}
		}
	}

	public int WaveCount{
		get{
			return waveCount;
		}
		set{
			// Clamped to the static bounds, so for example 0 becomes 1 and 45 becomes 30.
			this.waveCount = Math.Min (Math.Max (value, MinWaveCount ()), MaxWaveCount ());
		}
	}

	public IgSkirmishMath.IgSkirmishScoreFunc SelectedScoreFunc{ 
		get{ 
			return scoreFunc;
		}
		set{ scoreFunc = value; }
	}

	public int AssignedPassQualityScore{ 
		get{ 
			return passQualityScore;
		}
		set {
			// Clamped to 0..MaxQualityScore, so for example -5 becomes 0 and 20000 becomes 10000.
			this.passQualityScore = Math.Min (Math.Max (value, 0), MaxQualityScore ());
		}
	}

	private void Update ()
	{
		// Creating the manager here means the switch below never reads a null manager, even on
		// frames before OnMissionInit.
		if (skirmishWaveManagerImpl == null)
			UpdateWaveManager ();

		if (IgSingletonMonoBehaviour<IgGame>.i.gameState == IgGameState.COMBAT) {
			// Only the two end states act, and any other state is ignored for this frame.
			switch (skirmishWaveManagerImpl.GetSkirmishState ()) {
			case IgSkirmishState.GameDefeat:
				GameDefeat ();
				break;
			case IgSkirmishState.GameWin:
				GameWin ();
				break;
			}
		}
	}

	public override IEnumerator OnMissionInit ()
	{
		// The mode is loaded before UpdateWaveManager, so a ROUND manager already created by
		// Update is replaced when the variant asks for INFINITY. The manager's MissionInit then
		// collects the scene spawns.
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish (this);
		FindSpawnDoors ();
		LoadSkirmishModeFromMissionParams ();
		UpdateWaveManager ();
		yield return skirmishWaveManagerImpl.MissionInit ();
	}

	public override IEnumerator OnMissionStart ()
	{
		// MissionStart begins wave 1, and turn 0 for Team1 is then run before combat starts.
		ShowChallengesPanel ();
		yield return skirmishWaveManagerImpl.MissionStart ();
		yield return DoTurn (0, IgUnit.Side.Team1);
		StartCombat ();
	}

	public override IEnumerator OnMissionEnd ()
	{
		yield return skirmishWaveManagerImpl.MissionEnd ();
		// A victory moves on to the next mission, and any other end state returns to the mission
		// list.
		if (IgSingletonMonoBehaviour<IgGame>.i.gameState == IgGameState.VICTORY) {
			NextMission ();
		} else {
			IgSingletonMonoBehaviour<IgGame>.instance.ExitToMissionsList ();
		}
	}

	public override void OnGameEvent (IgGameEvent.Death e)
	{
		skirmishWaveManagerImpl.DeathEvent (e);
	}
	#region IgMissionImpl implementation

	public override IEnumerator OnTurnStart (int turn,IgUnit.Side  side)
	{
		yield return DoTurn (turn, side);
	}

	#endregion

	#region StatsSkirmishRounds implementation

	public override int GetSkirmishRounds ()
	{
		// This is 0 without a manager. The round manager reports its wave number and the endless
		// manager its turn count.
		return skirmishWaveManagerImpl != null ? skirmishWaveManagerImpl.GetFinishRounds () : 0;
	}

	public override IgStats.MissionMode GetMode ()
	{
		return skirmishWaveManagerImpl != null ? skirmishWaveManagerImpl.GetMode () : IgStats.MissionMode.Normal;
	}

	#endregion

	#region Turn routine

	public IEnumerator DoTurn (int turn, IgUnit.Side side)
	{
		// The state is refreshed first so that CheckNextTurn below sees a win or defeat reached
		// since the last turn.
		skirmishWaveManagerImpl.UpdateGameState ();
		// A new wave starts only once the current one is cleared and is not the last.
		if (skirmishWaveManagerImpl.CheckNextWave ()) {
			yield return skirmishWaveManagerImpl.BeginWave ();
		}

		IgSingletonMonoBehaviour<IgCombatUI>.i.SetCounterPanelSkirmish (skirmishWaveManagerImpl.GetWave ().GetNumber ());

		// CheckNextTurn is false on a win or a defeat, so no doors move and no units spawn in that
		// case.
		if (skirmishWaveManagerImpl.CheckNextTurn ()) {
			MoveDoors (true);
			yield return skirmishWaveManagerImpl.NextTurn (side);
			MoveDoors (false);
			yield return DoTeamTurn (skirmishWaveManagerImpl.GetWave ());
		}

		// The turn starts only after the game reports idle for these arguments, checked once per
		// frame.
		while (!IgSingletonMonoBehaviour<IgGame>.i.IsIdle(true,false))
			yield return null;

		StartTurn ();
	}

	#endregion

	private void FindSpawnDoors ()
	{
		spawnDoors =  this.gameObject.GetComponentsInChildren<IgDoor>();
	}

	private void MoveDoors (bool open)
	{
		// Null until FindSpawnDoors runs at mission init.
		if (spawnDoors == null)
			return;

		// Each door is unlocked just for the move and locked again, so it stays locked between
		// turns.
		foreach (IgDoor door in spawnDoors) {
			if (door != null) {
				door.Unlock ();
				if (open) {
					door.Open (true);
				} else {
					door.Close (true);
				}
				door.Lock ();
			}
		}
	}

	/// <summary>
	/// A rebuild happens on a null manager or a mode mismatch; for example, a SkirmishRound manager
	/// with INFINITY selected is replaced. A replaced manager starts with no wave and empty spawn
	/// filters.
	/// </summary>
	public void UpdateWaveManager ()
	{
		if (skirmishWaveManagerImpl == null) {
			skirmishWaveManagerImpl = CreateSkirmishWaveManager ();
		} else if (IgStats.MissionMode.SkirmishRound == skirmishWaveManagerImpl.GetMode ()
			&& SkirmishMode.INFINITY == SelectedSkirmishMode) {
			skirmishWaveManagerImpl = CreateSkirmishWaveManager ();
		} else if (IgStats.MissionMode.SkirmishEndless == skirmishWaveManagerImpl.GetMode ()
				&& SkirmishMode.ROUND == SelectedSkirmishMode) {
			skirmishWaveManagerImpl = CreateSkirmishWaveManager ();
		}
	}

	private IEnumerator DoTeamTurn (IgSkirmishWave wave)
	{
		yield break;
	}

	/// <summary>
	/// This is false when the mission parameters or their mission are null.
	/// </summary>
	private bool ValidateMissionParams ()
	{
		if (IgSingletonMonoBehaviour<IgGame>.i.missionParams == null) {
			return false;
		} else {
			if (IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission == null) {
				return false;
			}
		}
		return true;
	}

	private void LoadSkirmishModeFromMissionParams ()
	{
		// Only an exact INFINITY variant changes the mode. Any other or empty variant keeps the
		// inspector value.
		if (!String.IsNullOrEmpty (IgSingletonMonoBehaviour<IgGame>.i.missionParams.specialVariant) &&
		    IgSingletonMonoBehaviour<IgGame>.i.missionParams.specialVariant == INFINITY) {
			skirmishMode = SkirmishMode.INFINITY;
		}
	}

	private IgSkirmishWaveManagerImpl CreateSkirmishWaveManager ()
	{
		IgSkirmishWaveManagerImpl result = null;
		// The endless mode's manager takes the quality score and curve; the round manager the wave count.
		if (SkirmishMode.INFINITY == SelectedSkirmishMode)
			result = new IgSkirmishWaveManagerInfinity ( passQualityScore, scoreFunc );
		else
			result = new IgSkirmishWaveManagerRound ( waveCount );
		return result;
	}

	/// <summary>
	/// Combat is stopped inside a cutscene, and StopMission runs only after the cutscene scope is
	/// disposed.
	/// </summary>
	private IEnumerator EndMissionVictory() {
		using (new Cutscene(false)) {
			yield return StopCombat(IgGameState.VICTORY);
		}
		StopMission();
	}

	private void GameWin()
	{
		Exec (EndMissionVictory ());
	}

	private void GameDefeat()
	{
		DefaultMissionEnd(IgGameState.DEFEAT);
	}

	public IgSkirmishWaveManagerImpl GetWaveManager ()
	{
		return skirmishWaveManagerImpl;
	}

	public static bool FocusAtWalk(IgUnit unit, IgCoord dst, int checkLen)
	{
		return UnitWalkSeriously(unit, dst,  checkLen);
	}

	/// <summary>
	/// These bounds are the limits for the clamps in WaveCount and AssignedPassQualityScore.
	/// </summary>
	public static int MaxWaveCount()
	{
		return 30;
	}

	public static int MinWaveCount()
	{
		return 1;
	}

	public static int MaxQualityScore()
	{
		return 10000;
	}

	protected override void OnDeserialized ()
	{
		base.OnDeserialized ();
		// After a load, the manager is rebuilt if the mode no longer matches, and the counter
		// panel is shown again with the current wave number.
		UpdateWaveManager ();
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish (this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.SetCounterPanelSkirmish (skirmishWaveManagerImpl.GetWave ().GetNumber ());
		ShowChallengesPanel ();
	}

    public override bool CanResurrectByPhoenixAnyAlly()
    {
        return false;
    }
}
