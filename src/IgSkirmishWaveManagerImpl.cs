/*
 * Base for skirmish wave managers. It owns the current wave, the scene spawns filtered by mode and
 * by the current wave, and a win/defeat state that the mission script polls. Subclasses decide
 * which spawns belong to a wave, when the last wave is reached and how deaths change the state.
 * This class sequences init, wave starts, per-turn spawning and the end-of-wave checks.
 * MissionInit must run before BeginWave, because BeginWave filters the mode-filtered list that
 * MissionInit builds.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[SaveGameCoroutineSerialize]
public abstract class IgSkirmishWaveManagerImpl {

	[Serialize] protected IgSkirmishSpawnFilter skirmishSpawnFilterAll = new IgSkirmishSpawnFilter ();
	[Serialize] protected IgSkirmishWave skirmishWave;
	[Serialize] protected IgSkirmishSpawnFilter skirmishSpawnFilterByMode = null;
	[Serialize] protected IgSkirmishSpawnFilter skirmishSpawnFilterCurrentWave = null;
	[Serialize] protected IgSkirmishState skirmishState;

	public IgSkirmishWave GetWave() {
		return skirmishWave;
	}
	#region abstract methods
	protected abstract IEnumerator OnInit ();
	protected abstract IgSkirmishSpawnFilter OnFilterCurrentWave();
	protected abstract void OnDeathEvent (IgGameEvent.Death e);
	protected abstract IgSkirmishScript.SkirmishMode GetSkirmishMode();
	public abstract int GetFinishRounds ();
	public abstract IgStats.MissionMode GetMode ();
	#endregion abstract methods

	#region final methods
	public IEnumerator MissionInit() {
		yield return OnInit ();
		// OnInit runs first, then every scene spawn is collected and filtered down to this
		// manager's mode.
		skirmishSpawnFilterByMode = skirmishSpawnFilterAll.CollectAllSkirmishSpawns ().FilterSkirmishSpawnsByMode ( GetSkirmishMode () );
	}

	public IEnumerator MissionStart() {
		yield return BeginWave ();
	}

	public IEnumerator MissionEnd () {
		yield break;
	}

	public IEnumerator NextTurn (IgUnit.Side side) {
		// PrepareSpawn runs only while the counter read by GetTurn is 0, as it is on a freshly
		// created wave.
		if (skirmishWave.GetTurn () == 0) {
			IgSkirmishSpawn.PrepareSpawn ();
		}
		skirmishWave.IncreaseTurn (side);
		// Spawning happens only while a spawn of the current wave still has units left to place.
		if (IgSkirmishSpawn.PositiveSpawnCountLeft (skirmishSpawnFilterCurrentWave)) {
			yield return IgSkirmishSpawn.DoSpawn ( skirmishWave );
		}
	}

	public void DeathEvent (IgGameEvent.Death e) {
		// Defeat is checked first, and only otherwise does the subclass react to the death.
		if (CheckForDefeat()) {
			SetSkirmishState ( IgSkirmishState.GameDefeat );
		} else {
			OnDeathEvent (e);
		}
	}

	protected virtual bool CheckForDefeat() {
		return IgMissionScript.AllAlliesIsDead();
	}

	protected virtual bool CheckForWin () {
		// A win needs the current wave cleared and to be the last one. With the base
		// CheckForLastWave returning false, a manager that does not override it never wins.
		return CheckEndWave () && CheckForLastWave ();
	}

	protected virtual bool CheckForLastWave()
	{
		return false;
	}

	protected bool CheckEndWave () {
		// A wave ends only when no enemy is alive and every spawn of the wave has finished, so an
		// empty current filter with no enemies counts as ended.
		if (!IgMissionScript.AllEnemiesIsDead()) {
			return false;
		}
		foreach ( IgSkirmishSpawn skirmishSpawn in skirmishSpawnFilterCurrentWave.GetFilteredCollection() ) {
			if (!skirmishSpawn.IsAllSpawnFinished()) {
				return false;
			}
		}
		return true;
	}

	private void DeactivateAllSkirmishSpawns () {
		Activate ( skirmishSpawnFilterAll.GetFilteredCollection (), false );
	}

	protected void ActivateAllCurrentWaveSpawns()
	{
		foreach ( IgSkirmishSpawn skirmishSpawn in skirmishSpawnFilterCurrentWave.GetFilteredCollection() ) {
			// Spawns that still have units to place, or that are due to spawn next turn, are
			// switched on.
			if (!skirmishSpawn.IsAllSpawnFinished () || skirmishSpawn.CheckSpawnNextTurn ( skirmishWave ) ) {
				skirmishSpawn.Activate ( true );
			}
		}
	}

	private bool FilterCurrentWave () {
		skirmishSpawnFilterCurrentWave = OnFilterCurrentWave ();
		return skirmishSpawnFilterCurrentWave.IsNotEmpty ();
	}

	/// <summary>
	/// Each call creates a new wave numbered one higher, or 1 the first time, with both turn
	/// counters at 0. If the new wave has no spawns, the earlier activation is left unchanged.
	/// </summary>
	public IEnumerator BeginWave () {
		if ( skirmishWave != null ) {
			skirmishWave = new IgSkirmishWave ( skirmishWave.GetNumber () + 1 );
		} else {
			skirmishWave = new IgSkirmishWave ( 1 );
		}
		if ( FilterCurrentWave () ) {
			DeactivateAllSkirmishSpawns ();
			ActivateAllCurrentWaveSpawns ();
		}
		yield break;
	}

	public void SetSkirmishState (IgSkirmishState state)
	{
		this.skirmishState = state;
	}

	public IgSkirmishState GetSkirmishState ()
	{
		return this.skirmishState;
	}

	public virtual bool CheckNextWave ()
	{
		// In round mode, clearing the final wave gives false here, and CheckForWin reports the win
		// instead.
		return CheckEndWave () && !CheckForLastWave ();
	}

	public virtual bool CheckNextTurn ()
	{
		return !( CheckForWin () || CheckForDefeat () );
	}

	public void UpdateGameState ()
	{
		// A win takes precedence when win and defeat hold at once. If neither holds, the state is
		// left as it was.
		if (CheckForWin ()) {
			SetSkirmishState (IgSkirmishState.GameWin);
			return;
		}
		if (CheckForDefeat ()) {
			SetSkirmishState (IgSkirmishState.GameDefeat);
			return;
		}
	}
	#endregion final methods

	#region static methods
	public static void Activate (IEnumerable<IgSkirmishSpawn> skirmishSpawns, bool active)
	{
		foreach (IgSkirmishSpawn skirmishSpawn in skirmishSpawns) {
			skirmishSpawn.Activate (active);
		}
	}
	#endregion
}
