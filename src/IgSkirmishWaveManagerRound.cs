/*
 * Fixed-length skirmish manager. Each wave uses only the ROUND-mode spawns that accept that wave,
 * the wave numbered waveCount is the last, and clearing it wins the game. The reported round count
 * is the current wave number.
 */
using UnityEngine;
using System.Collections;

[SaveGameSerialize]
public class IgSkirmishWaveManagerRound : IgSkirmishWaveManagerImpl
{
	[Serialize] private int waveCount;

	public IgSkirmishWaveManagerRound () : base () {}

	public IgSkirmishWaveManagerRound ( int setupWaveCount) : base ()
	{
		this.waveCount = setupWaveCount;
	}

	protected override IEnumerator OnInit ()
	{
		yield break;
	}

	protected override IgSkirmishSpawnFilter OnFilterCurrentWave ()
	{
		// An empty result leaves the previous spawn activation unchanged in BeginWave.
		return skirmishSpawnFilterByMode.FilterSkirmishSpawnsByWave ( skirmishWave );
	}

	protected override IgSkirmishScript.SkirmishMode GetSkirmishMode ()
	{
		return IgSkirmishScript.SkirmishMode.ROUND;
	}

	public override int GetFinishRounds ()
	{
		return skirmishWave.GetNumber ();
	}

	public override IgStats.MissionMode GetMode ()
	{
		return IgStats.MissionMode.SkirmishRound;
	}

    protected override void OnDeathEvent(IgGameEvent.Death e)
    {
        // A death sets a win before it checks for defeat.
        if (CheckForWin ()) {
			SetSkirmishState (IgSkirmishState.GameWin);
		} else if (CheckForDefeat ()) {
			SetSkirmishState (IgSkirmishState.GameDefeat);
		}
    }

	protected override bool CheckForLastWave()
	{
		// The match is exact; for example, with waveCount 3 the third wave is the last, and a
		// count lower than the current number never matches.
		return skirmishWave.GetNumber () == waveCount;
	}

	public void SetWaveCount ( int waveCount_ ) {
		this.waveCount = waveCount_;
	}

}
