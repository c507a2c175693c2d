/*
 * Runs a boss fight against the unit held in desperado: an intro cutscene, a difficulty-based boss
 * upgrade, then combat. When a unit enters the trigger, the boss AI is activated and bossActivated
 * is set. From then on, each turn start that is not Team2's may spawn reinforcements through the
 * saloon door, in a cycle of spawnPeriod turns and capped by unitsLimit. Damage to the boss
 * switches on its mine throwing once, and death events drive victory, per-ally dialogs and a
 * one-time dialog when the fistSquad is gone. The Dialog* methods are virtual so a subclass can
 * swap the text while keeping this flow.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LORROTEC.FendeTia.Ai.Units;

[SaveGameCoroutineSerialize]
public class MEX_Mission_5 : IgMissionScript
{
	[DoNotSerialize] public IgUnit desperado;
	[DoNotSerialize] public IgCellTrigger trigger;
	[DoNotSerialize] public GameObject explosion;
	/// <summary>
	/// Set once by EnableDesperadoPrimary, so the boss AI is activated only the first time the
	/// trigger is entered.
	/// </summary>
	[Serialize] bool desperadoPrimaryEnabled;
	/// <summary>
	/// Guards the one-time switch in the damage handler; once true, later hits no longer re-check
	/// armor or health.
	/// </summary>
	[Serialize] bool desperadoSecondaryBEnabled;
	/// <summary>
	/// Armor captured right after UpgradeBoss; the damage check compares against half of it using
	/// integer division, so 9 gives 4.
	/// </summary>
	[Serialize] int desperadoMaxArmor;
	/// <summary>
	/// Position in the spawn cycle, from 0 to spawnPeriod - 1; at 0 the auto-spawner's base
	/// parameters are reset before preparing a wave.
	/// </summary>
	[Serialize] int spawnTurn;
	/// <summary>
	/// Gates reinforcement spawning in OnTurnStart and stays false until the trigger fires.
	/// </summary>
	[Serialize] bool bossActivated;
	/// <summary>
	/// Keeps CheckDummies from running more than once.
	/// </summary>
	[Serialize] bool fistSquadDie;
	[DoNotSerialize] public IgDoor saloonDoor;
    /// <summary>
    /// Spawning stops while at least this many living units are not on Team1, not counting units
    /// flagged isMaxiBoss.
    /// </summary>
    [DoNotSerialize] public int unitsLimit = 15;
    /// <summary>
    /// Number of eligible turn starts after activation that only count down. With 1, the first
    /// eligible turn decrements it to 0 and the next one may spawn.
    /// </summary>
    [Serialize] public int spawnDelay = 1;

    /// <summary>
    /// Squad name matched against Team2 units in the death handler.
    /// </summary>
    [DoNotSerialize] public string fistSquad = "Zulu";
    
    /// <summary>
    /// Skips the intro dialog and the dialog in CheckDummies; the other dialogs still play.
    /// </summary>
    [SerializeField] [DoNotSerialize] bool fastMode = false;

    /// <summary>
    /// Length of the spawn cycle; with 3, spawnTurn runs 0, 1, 2, 0, and so on.
    /// </summary>
    [DoNotSerialize] public int spawnPeriod = 3;

    public MEX_Mission_5()
	{
	}

    public override IEnumerator OnMissionStart()
    {
        IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

        using (new Cutscene(false))
        {
			desperado.animator.disableSpecialIdle += this;

            if (!fastMode)
            {
				#region DIALOG START
                yield return Wait(1f);
                // The camera state is saved before the dialog so the Camera call at the end can
                // restore the view.
                var camState = IgSingletonMonoBehaviour<IgCamera>.i.state;
                yield return DialogStart();
                // Waits for the length returned by the special idle animation plus half a second,
                // or until the player taps.
                yield return WaitOrTap(desperado.animator.PlaySpecialIdle(0) + 0.5f);
                yield return DialogDummies();
                yield return Camera(new IgCameraChangeState(camState));
				#endregion
            }
            // Four entries, two of them empty; UpgradeBoss decides which entry applies.
            UpgradeBoss(desperado, new string[] 
                        { string.Empty, string.Empty, "p_mex_boss_difficulty_normal", "p_mex_boss_difficulty_hard" });
			// Must come after UpgradeBoss so the half-armor threshold reflects the upgraded armor.
			desperadoMaxArmor = desperado.actualArmor;
            ShowTask(IgLocTag.TASK_MEX_MISSION_5_01, "ShowDesperado");
        }
        // Combat starts only after the cutscene block has been disposed.
        StartCombat();
    }
	
	/// <summary>
	/// In random dialog mode, the last phrase of the set is held back and played after the camera
	/// turns to the boss. For example, with five phrases, four play first, then the camera moves,
	/// then the fifth. This assumes the set has at least one phrase.
	/// </summary>
	protected virtual IEnumerator DialogStart()
	{
        Phrase despPhrase;
        if (CheckRandomDialogRegim())
        {
            var phrases = RandomDialogPhrases("mex5_dialog1");
            despPhrase = phrases[phrases.Length - 1];
            System.Array.Resize(ref phrases, phrases.Length - 1);
            yield return SkipableDialog(phrases);
        }
        else
        {
		    yield return SkipableDialog(
                new Phrase(bucketDlg,   IgLocTag.DLG_MEX_MISSION_5_A_BUCKET),
                new Phrase(sunnyDlg,    IgLocTag.DLG_MEX_MISSION_5_A_SUNNY),
                new Phrase(roseDlg,     IgLocTag.DLG_MEX_MISSION_5_A_ROSE),
                new Phrase(teddyDlg,    IgLocTag.DLG_MEX_MISSION_5_A_TEDDY)
            );
            despPhrase = new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_A_DESPERADO);
        }
        
        // The & operator combines the look-at and the zoom into a single camera action.
        yield return Camera((new IgCameraLookAt(desperado, 1f)) & (new IgCameraZoom(0.8f,1f)));
        yield return Wait(0.5f);
        yield return SkipableDialog(despPhrase);
	}

    protected virtual IEnumerator DialogDummies()
    {
        if (CheckRandomDialogRegim())
        {
            yield return RandomSkipableDialog("mex5_dialog2");
        }
        else
        {
            yield return SkipableDialog(
                new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_B_DESPERADO)
            );
        }
    }

    


    /// <summary>
    /// Reinforcements run only when difficulty is at least EASY, the side is not Team2 and the boss
    /// is active. Each such turn either decrements spawnDelay or attempts a wave. StartTurn runs in
    /// every case.
    /// </summary>
    public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
    {
        if (IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty >= IgMissionDifficulty.EASY &&
            side != IgUnit.Side.Team2 && bossActivated)
        {
            if (spawnDelay == 0)
            {
                // No wave spawns if the cap is reached or a unit stands in the door's zone, and
                // spawnTurn does not advance in that case.
                if (!CheckSpawnLimit() && !saloonDoor.zone.CheckUnitsNear())
                {
                    if (spawnTurn == 0)
                    {
                        IgAutoSpawn.SetBaseParameters();
                    }
                    IgAutoSpawn.Shuffle();
                    var ps = IgAutoSpawn.PrepareSpawnParameters(spawnTurn);
                    // The cycle advances even when the prepared wave turns out to be empty.
                    spawnTurn = (spawnTurn + 1) % spawnPeriod;

                    if (ps != null && ps.Length > 0)
                    {
                        using (new Cutscene(true))
                        {
                            // The door is unlocked and its fences lowered only while the wave
                            // comes in; both are restored after SpawnCoroutine finishes.
                            saloonDoor.Unlock();
                            saloonDoor.SetFencesState(false);
                            yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(saloonDoor, 1f));
                            yield return IgAutoSpawn.SpawnCoroutine(ps, SpawnAnimation);
                            saloonDoor.SetFencesState(true);
                            saloonDoor.Lock();
                        }
                    }
                }
            }
            else
            {
                spawnDelay--;
            }
        }
        StartTurn();
    }


    /// <summary>
    /// Callback used for each spawned unit. It follows the unit with the camera and walks it to
    /// endPoind, waiting until it is no longer busy. It then stops the camera thread, closes the
    /// door if no unit is near it, and waits for the door animation to end.
    /// </summary>
    IEnumerator SpawnAnimation(IgAutoSpawn aspawn, IgUnit unit, IgCoord endPoind)
    {
        var thr = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(unit, true));
        yield return null;
        UnitWalkSeriously(unit, endPoind, 2);
        
        while (unit.IsBusy())
            yield return null;

        if (thr != null) thr.Stop();

        if (!saloonDoor.zone.CheckUnitsNear())
        {
            saloonDoor.Close();
        }

        while (saloonDoor.animation.isPlaying)
            yield return null;
    }

    /// <summary>
    /// Returns false when the unit list is null or empty; otherwise it counts living units that are
    /// not on Team1 and not maxi-bosses, and compares the count with unitsLimit.
    /// </summary>
    bool CheckSpawnLimit()
    {
        var units = IgUnit.units;
        if (units == null || units.Length == 0)
            return false;

        int count = 0;

        for (int i = 0; i < units.Length; i++)
        {
            if (units[i] != null && units[i].alive && units[i].side != IgUnit.Side.Team1 &&
                !units[i].isMaxiBoss)
            {
                count++;
            }
        }
        return count >= unitsLimit;
    }

    
	protected IEnumerator ShowDesperado()
	{
        yield return LookAtTarget(desperado);
	}

	/// <summary>
	/// Reacts only to damage on the living boss that removed armor or health. The first such hit
	/// that leaves armor at or below half of desperadoMaxArmor, or health below max, enables mines
	/// and plays the armor-loss dialog.
	/// </summary>
	public void OnGameEvent(IgGameEvent.Damage e)
	{
		if (e.target == desperado && desperado.alive)
		{
			if (e.armor > 0 || e.hp > 0)
			{
                if (desperadoSecondaryBEnabled == false)
				{
                    if (desperado.actualArmor <= desperadoMaxArmor/2 || 
                        desperado.health < desperado.maxHealth)
					{
                        EnableDesperadoSecondaryB();
						Exec(DesperadoSaysAboutArmorLoss());
					}
				}
			}
		}
	}
	

	/// <summary>
	/// The three checks are independent, so a single death can start several coroutines.
	/// </summary>
	public override void OnGameEvent(IgGameEvent.Death e)
	{
		if (e.victim == desperado)
		{
			Exec(Final());
		}
		else if (e.victim.originalSide == IgUnit.Side.Team1)
		{
			Exec(OnPlayerUnitDie());
		}
		// Fires once no living Team2 unit other than the boss belongs to fistSquad; if that squad
		// has no members, it fires on the first death.
		if (!fistSquadDie && 
			!IgUnit.FindUnits(IgUnit.Side.Team2).Any(x => x != desperado && x.alive && x.squad == fistSquad))
		{
			fistSquadDie = true;
			Exec(CheckDummies());
		}
        // Closes the door after a death if it is open and nobody is near it.
        if (saloonDoor.isOpen && !saloonDoor.zone.CheckUnitsNear())
        {
            Exec(CloseSaloonDoor());
        }
	}

    IEnumerator CloseSaloonDoor()
    {
        using (new Cutscene(true))
        {
            saloonDoor.Close();
            while (saloonDoor.animation.isPlaying)
                yield return null;
        }
    }
	
	/// <summary>
	/// Waits for units to settle and quits if the boss has died meanwhile, so the dialog never
	/// plays over the victory sequence.
	/// </summary>
	IEnumerator CheckDummies()
	{
		yield return Wait(0.5f);
		yield return IgSingletonMonoBehaviour<IgGame>.instance.WaitUnitsIdle();
        if (desperado.dead) { yield break; }
		if (!fastMode)
		{
		    var camState = IgSingletonMonoBehaviour<IgCamera>.i.state;
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
				(new IgCameraLookAt(desperado, 1f)) & (new IgCameraZoom(0.7f)));
			yield return DialogDummiesDead();
			yield return WaitOrTap(desperado.animator.PlaySpecialIdle(1) + 0.5f);

			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(camState));
		}
	}

    protected virtual IEnumerator DialogDummiesDead()
    {
        if (CheckRandomDialogRegim())
        {
            yield return SkipableDialogWithArt("Desperado01", RandomDialogPhrases("mex5_dialog7"));
        }
        else
        {
            yield return SkipableDialogWithArt("Desperado01",
                new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_F_DESPERADO)
            );
        }
    }
	
	

	/// <summary>
	/// On entering the trigger, the entering unit's path is interrupted, the threat cutscene runs
	/// and the boss AI is activated.
	/// </summary>
	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		if (e.enter)
		{
			if (e.trigger == trigger)
			{
                e.unit.InterruptFollowPath();
				Exec(DesperadoThreatens());
                EnableDesperadoPrimary();
			}
		}
	}

    /// <summary>
    /// Waits for units to go idle and for the game to be unpaused before the cutscene. The
    /// last-ally check runs after the cutscene has been disposed, even if the boss is dead.
    /// </summary>
    IEnumerator OnPlayerUnitDie()
	{
		yield return Wait(0.5f);
		yield return IgSingletonMonoBehaviour<IgGame>.instance.WaitUnitsIdle();
        while (IgSingletonMonoBehaviour<IgGame>.i.isPaused)
            yield return null;
        using (new Cutscene(true))
        {
            if (!desperado.dead)
            {
                yield return DialogCharacterDie();
            }
        }
		if (AllAlliesIsDead())
			OnLastAllyDie();
	}

    protected virtual IEnumerator DialogCharacterDie()
    {
        if (CheckRandomDialogRegim())
        {
            yield return RandomSkipableDialog("mex5_dialog6");
        }
        else
        {
            yield return SkipableDialog(
                new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_E_DESPERADO)
            );
        }
    }
	

	IEnumerator DesperadoThreatens()
	{
        using (new Cutscene(true))
        {
		var camState = IgSingletonMonoBehaviour<IgCamera>.i.state;
		yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
			(new IgCameraLookAt(desperado, 1f)) & (new IgCameraZoom(0.7f)));
        // PlaySpecialIdle returns the animation length, which is used as the wait time, plus one
        // second.
        float tt = desperado.animator.PlaySpecialIdle(1);
        yield return WaitOrTap(tt + 1f);

        yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(camState));
        }
	}
	
	IEnumerator DesperadoSaysAboutArmorLoss()
	{
        using (new Cutscene(true))
        {
		    yield return IgSingletonMonoBehaviour<IgGame>.instance.WaitUnitsIdle();
		    // The boss may have died while units settled; skipping here avoids talking over the
		    // victory sequence.
		    if (!desperado.alive)
		    {
			    yield break;
		    }
		    var camState = IgSingletonMonoBehaviour<IgCamera>.i.state;
		    yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
			    (new IgCameraLookAt(desperado, 1f)) & (new IgCameraZoom(0.7f)));

		    desperado.animator.PlaySpecialIdle(0);
		    
		    yield return DialogArmorLoss();

		    yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(camState));
        }
	}

    protected virtual IEnumerator DialogArmorLoss()
    {
        if (CheckRandomDialogRegim())
        {
            yield return RandomSkipableDialog("mex5_dialog3");
        }
        else
        {
            yield return SkipableDialog(
                new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_C_DESPERADO)
            );
        }
    }

	

	void EnableDesperadoPrimary()
	{
        if (desperadoPrimaryEnabled == false)
        {
            desperadoPrimaryEnabled = true;
            // Requires the boss's AI to be a MexBossMachinegunAi, since the cast result is used
            // directly.
            var boss = IgSingletonMonoBehaviour<IgAi>.i.GetUnitAIByIgUnit(desperado) as MexBossMachinegunAi;
            boss.ActivateBoss();
            bossActivated = true;
        }
    }
    void EnableDesperadoSecondaryB()
	{
        if (desperadoSecondaryBEnabled == false)
        {
            desperadoSecondaryBEnabled = true;
            var boss = IgSingletonMonoBehaviour<IgAi>.i.GetUnitAIByIgUnit(desperado) as MexBossMachinegunAi;
            boss.ActivateThrowMines();
        }
    }
	

	IEnumerator Final()
	{
        using (new Cutscene(true))
        {
		    yield return StopCombat(IgGameState.VICTORY);
		    // If stopping combat did not succeed, the coroutine ends without StopMission.
		    if (!successStopCombat)
			    yield break;
		    IgApp.Vibrate();
		    yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread((new IgCameraLookAt(desperado, 1f)) & (new IgCameraZoom(0.8f)));
		    yield return IgMissionScript.WaitForIdle();
		    
		    yield return DialogFinal();
        }
		// Runs after the cutscene block is disposed.
		StopMission();
	}

    protected virtual IEnumerator DialogFinal()
    {
        if (CheckRandomDialogRegim())
        {
            yield return RandomSkipableDialog("mex5_dialog4");
            yield return Wait(1f);
            yield return RandomSkipableDialogWithArt("mex5_dialog5", "Desperado02var");
        }
        else
        {
            yield return SkipableDialog(
                new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_D_DESPERADO)
            );
            yield return Wait(1f);
            yield return SkipableDialogWithArt("Desperado02var",
                new Phrase(cactusDlg,   IgLocTag.DLG_MEX_MISSION_5_D_CACTUS),
                new Phrase(bucketDlg,   IgLocTag.DLG_MEX_MISSION_5_D_BUCKET),
                new Phrase(roseDlg,     IgLocTag.DLG_MEX_MISSION_5_D_ROSE),
                new Phrase(sunnyDlg,    IgLocTag.DLG_MEX_MISSION_5_D_SUNNY),
                new Phrase(radioDlg,    IgLocTag.DLG_MEX_MISSION_5_D_RADIO),
                new Phrase(teddyDlg,    IgLocTag.DLG_MEX_MISSION_5_D_TEDDY)
            );
        } 
    }
	
	protected override void OnDeserialized()
	{
		base.OnDeserialized();
	
	}
}
