/*
 * Endless skirmish manager. Every wave reuses all spawns matching INFINITY mode, and since no wave
 * is ever the last, the run can only end in defeat. The reported round count is the current wave's
 * turn counter for the side that last moved. It also stores a pass quality score and a selected
 * curve, which ComputeSelectedScoreFunc maps to an IgSkirmishMath function and evaluates.
 */
using UnityEngine;
using System;
using System.Collections;

[SaveGameSerialize]
public class IgSkirmishWaveManagerInfinity : IgSkirmishWaveManagerImpl
{
	[Serialize] private int passQualityScore = 30;
	[Serialize] private IgSkirmishMath.IgSkirmishScoreFunc scoreFunc = IgSkirmishMath.IgSkirmishScoreFunc.outSin;

	public IgSkirmishWaveManagerInfinity (){}

	public IgSkirmishWaveManagerInfinity ( int passQualityScore_, IgSkirmishMath.IgSkirmishScoreFunc scoreFunc_ ) : base ()
	{
		this.passQualityScore = passQualityScore_;
		this.scoreFunc = scoreFunc_;
	}

	protected override IEnumerator OnInit ()
	{
		// Returns no coroutine, so the base MissionInit yields null here before collecting spawns.
		return null;
	}

	protected override IgSkirmishSpawnFilter OnFilterCurrentWave ()
	{
		// The same mode-filtered list serves every wave, so each BeginWave reactivates the same
		// spawns.
		return skirmishSpawnFilterByMode;
	}

	protected override IgSkirmishScript.SkirmishMode GetSkirmishMode ()
	{
		return IgSkirmishScript.SkirmishMode.INFINITY;
	}

	public override int GetFinishRounds ()
	{
		return skirmishWave.GetTurn ();
	}

	public override IgStats.MissionMode GetMode ()
	{
		return IgStats.MissionMode.SkirmishEndless;
	}

    protected override void OnDeathEvent(IgGameEvent.Death e)
    {
		// Endless mode has no win, so a death can only set defeat, once all allies are dead.
		if (CheckForDefeat ()) {
			SetSkirmishState (IgSkirmishState.GameDefeat);
		}
    }

	public void SetPassQualityScore ( int passQualityScore_ ) {
		this.passQualityScore = passQualityScore_;
	}

	public void SetScoreFunc ( IgSkirmishMath.IgSkirmishScoreFunc scoreFunc_ ) {
		this.scoreFunc = scoreFunc_;
	}

	/// <summary>
	/// For example, with scoreFunc set to linear this returns IgSkirmishMath.linear(x). A value
	/// missing from the switch yields null, and invoking it throws.
	/// </summary>
	public float ComputeSelectedScoreFunc( float x ) {
		var func = GetScoreFunc();
		return func( x );
	}

	#region Private

	private Func<float, float> GetScoreFunc()
	{
		// Each enum member maps to the IgSkirmishMath function of the same name.
		switch (scoreFunc) {
			case IgSkirmishMath.IgSkirmishScoreFunc.linear: return IgSkirmishMath.linear;
			case IgSkirmishMath.IgSkirmishScoreFunc.impulse: return IgSkirmishMath.impulse;
			case IgSkirmishMath.IgSkirmishScoreFunc.inOutBack: return IgSkirmishMath.inOutBack;
			case IgSkirmishMath.IgSkirmishScoreFunc.outBack: return IgSkirmishMath.outBack;
			case IgSkirmishMath.IgSkirmishScoreFunc.inBack: return IgSkirmishMath.inBack;
			case IgSkirmishMath.IgSkirmishScoreFunc.rebound: return IgSkirmishMath.rebound;
			case IgSkirmishMath.IgSkirmishScoreFunc.inOutCirc: return IgSkirmishMath.inOutCirc;
			case IgSkirmishMath.IgSkirmishScoreFunc.outCirc: return IgSkirmishMath.outCirc;
			case IgSkirmishMath.IgSkirmishScoreFunc.inCirc: return IgSkirmishMath.inCirc;
			case IgSkirmishMath.IgSkirmishScoreFunc.inOutExp: return IgSkirmishMath.inOutExp;
			case IgSkirmishMath.IgSkirmishScoreFunc.outExp: return IgSkirmishMath.outExp;
			case IgSkirmishMath.IgSkirmishScoreFunc.inExp: return IgSkirmishMath.inExp;
			case IgSkirmishMath.IgSkirmishScoreFunc.inOutSin: return IgSkirmishMath.inOutSin;
			case IgSkirmishMath.IgSkirmishScoreFunc.outSin: return IgSkirmishMath.outSin;
			case IgSkirmishMath.IgSkirmishScoreFunc.inSin: return IgSkirmishMath.inSin;
			default: return null;
		}
	}

	#endregion Private
}
