/*
 * Runs a boss phase in which a pirate squad is fought first and the boss then breaks out of a
 * container. OnMissionStart either plays the boss entrance at once or sets waitForKillPirates, so
 * the Death handler plays it when no living "Alpha" Team2 unit remains. The serialized waitFor
 * flags let each boss cutscene start at most once, even across a save and reload.
 * containerDoorIsOpened marks that the boss is out: it gates victory and the per-cell AI callback,
 * and OnDeserialized rebuilds the opened container from it. Dialog keys come from GetNovellDialog,
 * which subclasses override.
 */
using System.Collections;
using LORROTEC.FendeTia.Ai.Units;
using UnityEngine;

//boss phase
[SaveGameCoroutineSerialize]
public class SAM_Mission_5 : IgMissionScript
{
	/// <summary>
	/// Played during the entrance, and snapped to its last frame on load if the door had already
	/// opened.
	/// </summary>
	const string openContainerAnimation = "bosscontainer_die";
	/// <summary>
	/// Squad name matched by CheckPirates and by the test-mode kill loop.
	/// </summary>
	const string piratesSquad = "Alpha";

	[Serialize] public IgUnit boss;
	[Serialize] bool waitForKillPirates;
	[Serialize] bool containerDoorIsOpened;

	/// <summary>
	/// Scene references set in the inspector and kept out of the save.
	/// </summary>
	[SerializeField][DoNotSerialize] public GameObject container;
	[SerializeField][DoNotSerialize] public IgDoor containerDoor;
	[SerializeField][DoNotSerialize] public IgZone containerDoorZone;
	[SerializeField][DoNotSerialize] public bool testMode;

	/// <summary>
	/// One-shot flags, each cleared just before its cutscene starts so repeated events cannot
	/// replay it.
	/// </summary>
	[Serialize] bool waitForStage1 = true;
	[Serialize] bool waitForStage2 = true;
	[Serialize] bool waitForStage3 = true;
	[Serialize] bool waitForBossUseSkill = true;

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		// Victory counts only once the boss is released; otherwise the death falls through to the
		// pirate check.
		if (IsLastEnemyDied(e.victim) && containerDoorIsOpened)
		{
			Exec(SimpleVictoryFinal(GetNovellDialog("dialog8"), "Somali_BOSS03"));
		}
		else if (waitForKillPirates && !CheckPirates())
		{
			// Cleared first so that later deaths do not start a second entrance.
			waitForKillPirates = false;
			StartCutScene(OnKillPirates());
		}
	}

	public void OnGameEvent(IgGameEvent.Damage e)
	{
		if (waitForStage3 && e.target == boss && boss.alive)
		{
			// Fires at half health or with no armor left; with maxHealth 300 it triggers at health
			// 150 or lower. It shares waitForStage3 with the BossChangeState stage 3 path, so only
			// one of the two plays dialog7; this path also adds art.
			if (boss.health <= boss.maxHealth / 2 || boss.actualArmor == 0)
			{
				waitForStage3 = false;
				StartCutScene(OnBossChangeState(true, GetNovellDialog("dialog7"), "Somali_BOSS02"));
			}
		}
	}

	public void OnGameEvent(IgGameEvent.SkillUse e)
	{
		// Skills of type Other are ignored; this handler and the special-move handler share one
		// flag, so dialog4 plays once.
		if (waitForBossUseSkill && e.owner == boss && e.skill.type != IgSkill.Type.Other)
		{
			waitForBossUseSkill = false;
			StartCutScene(OnBossAttack());
		}
	}

	public void OnGameEvent(IgGameEvent.Move e)
	{
		if (waitForBossUseSkill && e.unit == boss && e.special)
		{
			waitForBossUseSkill = false;
			StartCutScene(OnBossAttack());
		}
	}

	public void OnGameEvent(IgGameEvent.BossChangeState e)
	{
		if (e.unit != boss || boss.dead) return;

		// Stages 1 and 2 show dialog only, stage 3 adds the wall-facing animation, and any other
		// stage value is ignored.
		switch (e.stage)
		{
			case 1:
				if (waitForStage1)
				{
					waitForStage1 = false;
					StartCutScene(OnBossChangeState(false, GetNovellDialog("dialog5")));
				}
				break;
			case 2:
				if (waitForStage2)
				{
					waitForStage2 = false;
					StartCutScene(OnBossChangeState(false, GetNovellDialog("dialog6")));
				}
				break;
			case 3:
				if (waitForStage3)
				{
					waitForStage3 = false;
					StartCutScene(OnBossChangeState(true, GetNovellDialog("dialog7")));
				}
				break;
		}
	}

	IEnumerator OnKillPirates()
	{
		// Nested inside OnKillPirates' cutscene, so dialog2 and the entrance play as one sequence.
		using (new Cutscene())
		{
			yield return RandomSkipableDialog(GetNovellDialog("dialog2"));
			yield return OnBossAppearance();
		}
	}

	void OnOpenContaineDoor()
	{
		IgSingletonMonoBehaviour<IgCombat>.i.AffectObjects(null, containerDoorZone.cells, 0, true, null);
	}

	IEnumerator OnBossAppearance()
	{
		using (new Cutscene())
		{
			// Saved camera state, restored near the end once the boss is placed.
			IgCamera.State state = IgCamera.i.state;
			yield return IgCamera.i.AddThread(
				new IgCameraLookAt(container.transform.position) &
				new IgCameraZoom(1)
			);

			// Outline and flyouts stay hidden while the boss walks out and are turned back on
			// after the dialog.
			boss.drawContour = false;
			boss.showFlyouts = false;
			boss.SetActiveRecursivelySafe(true);
			boss.OnStart();
			// Registration comes before the AI lookup further down, which needs the boss already
			// known to IgAi.
			IgAi.i.RegisterUnit(boss);

			UpgradeBoss(boss, new string[]{
				"",
				"",
				"p_sam_boss_difficulty_normal",
				"p_sam_boss_difficulty_hard",
			});

			// Animation events from the container route "fx1"-"fx3" to hit effects and "open" to
			// OnOpenContaineDoor.
			IgAnimationEventHandler.Subscribe(container, delegate(AnimationEvent e)
			{
				if (e.stringParameter == "fx1")
				{
					IgAnimationEventHandler.PlayFX(container, "FX_Hit_1");
				}
				else if (e.stringParameter == "fx2")
				{
					IgAnimationEventHandler.PlayFX(container, "FX_Hit_2");
				}
				else if (e.stringParameter == "fx3")
				{
					IgAnimationEventHandler.PlayFX(container, "FX_Hit_3");
				}
				else if (e.stringParameter == "open")
				{
					OnOpenContaineDoor();
				}
			});

			AnimationState open = container.animation[openContainerAnimation];
			// Without the clip there is no wait, and the container is hidden at once.
			if (open != null)
			{
				container.animation.CrossFade(openContainerAnimation, 0.5f);
				yield return new WaitForSeconds(open.length);
			}
			container.SetRenderableFalseRecursively();
			containerDoor.Unlock();
			containerDoor.Open();
			// Polls each frame until the door reports open.
			while (!containerDoor.isOpen)
			{
				yield return null;
			}

			containerDoorIsOpened = true;

			// Walks to the first door-zone cell with a looping hands mixin on "Chest_M". The loops
			// below wait for idle and then for the run clip to end, so the mixin is not removed
			// mid-run.
			UnitWalk(boss, containerDoor.zone.cells[0]);
			boss.animator.PlayMixin("run_hands", "Chest_M", 1, WrapMode.Loop);
			while (!boss.isIdle)
			{
				yield return null;
			}
			while (boss.body.animation.IsPlaying(IgUnitAnimator.a_run))
			{
				yield return null;
			}
			boss.animator.StopMixin("run_hands");

			// The door is shut and locked behind the boss before its assault AI is activated.
			containerDoor.Close();
			containerDoor.Lock();

			var ai = IgAi.i.GetUnitAIByIgUnit(boss);
			(ai as SamBossAssaultAi).Activate();

			yield return RandomSkipableDialogWithArt(GetNovellDialog("dialog3"), "Somali_BOSS01");

			yield return IgCamera.i.AddThread(new IgCameraChangeState(state));

			boss.drawContour = true;
			boss.showFlyouts = true;

			IgSingletonMonoBehaviour<IgCombat>.i.ClearResurrectByPhoenix();
		}
	}

	public void OnGameEvent(IgGameEvent.UnitInCell e)
	{
		// Reports boss cell changes to the assault AI only after release and only while the door
		// is shut again.
		if (e.unit == boss && containerDoorIsOpened && !containerDoor.isOpen)
		{
			SamBossAssaultAi.BossInCell(e.newCell, boss, !testMode);
		}
	}

	IEnumerator OnBossAttack()
	{
		yield return IgGame.i.WaitUnitsIdle();
		// Skips dialog4 if cutscenes are no longer allowed after the wait for idle units.
		if (!canPlayCutScenes) yield break;

		yield return RandomSkipableDialog(GetNovellDialog("dialog4"));
	}

	IEnumerator OnBossChangeState(bool withAnimation, string dialog, string art = null, bool checkAlive = true)
	{
		// With checkAlive left at true, nothing plays once the boss is dead.
		if (checkAlive && boss.dead) yield break;

		using (new Cutscene())
		{
			IgCamera.State state = IgCamera.i.state;

			yield return IgGame.i.WaitUnitsIdle();

			yield return IgCamera.i.AddThread(
				new IgCameraLookAt(boss) &
				new IgCameraZoom(.8f)
			);

			if (withAnimation)
			{
				float bestDirection;
				// If a wall direction is found, the boss faces a point 5 units along that yaw and
				// plays two special idles. Otherwise it plays the single "transitional" idle in
				// place.
				if (SamBossAssaultAi.FindBestWall(boss.coord, boss.angle, out bestDirection, false))
				{
					boss.FaceTarget(boss.position + IgMath.YawToDirection(bestDirection) * 5);

					while (!boss.isIdle)
					{
						yield return null;
					}

					yield return Wait(boss.animator.PlaySpecialIdle("special_idle_1"));
					yield return Wait(boss.animator.PlaySpecialIdle("special_idle_2"));
				}
				else
				{
					while (!boss.isIdle)
					{
						yield return null;
					}

					yield return Wait(boss.animator.PlaySpecialIdle("transitional"));
				}
			}

			// art is null for stages 1 and 2.
			yield return RandomSkipableDialogWithArt(dialog, art);

			yield return IgCamera.i.AddThread(new IgCameraChangeState(state));
		}
	}

	public override IEnumerator OnMissionStart()
	{
		IgCombatUI.instance.HideCounterPanel(this);

		// Forced to false, overriding the inspector value, so the else branch runs.
		testMode = !true;

		if (testMode)
		{
			skipAllDialogs = true;

			// Test path: pirates are killed without a cutscene, the boss appears at once and its
			// AI gets testMode.
			foreach (IgUnit u in IgUnit.units)
			{
				if (u.originalSide == IgUnit.Side.Team2 && u.alive && u.squad == piratesSquad)
				{
					u.Kill(IgUnit.DieReason.Unknown, false);
				}
			}

			yield return OnBossAppearance();

			var ai = IgAi.i.GetUnitAIByIgUnit(boss);
			(ai as SamBossAssaultAi).testMode = true;
		}
		else
		{
			using (new Cutscene())
			{
				yield return RandomSkipableDialog(GetNovellDialog("dialog1"));

				IgCamera.State state = IgCamera.i.state;
				yield return IgCamera.i.AddThread(
					new IgCameraLookAt(container.transform.position) &
					new IgCameraZoom(1)
				);
				yield return Wait(2);

				// If no pirates are left, the boss appears inside this cutscene; otherwise the
				// Death handler triggers it later.
				waitForKillPirates = CheckPirates();
				if (!waitForKillPirates)
				{
					yield return OnBossAppearance();
				}

				yield return IgCamera.i.AddThread(new IgCameraChangeState(state));
			}
		}

		ShowTask(IgLocTag.TASK_SOMA4_KILL_ENEMIES);
		StartCombat();
	}

	public override IEnumerator OnMissionEnd()
	{
		// Only on victory: fade out, stop effects sounds and play the closing dialog.
		if (IgSingletonMonoBehaviour<IgGame>.i.gameState == IgGameState.VICTORY)
		{
			IgUtils.InstantiatePrefab("Prefabs/UI/MissionFadeOut", "fadeout", IgCombatUI.i.gameObject, false);
			IgAudioManager.i.StopSfxSounds();

			yield return Wait(2f);

			yield return RandomSkipableDialog(GetNovellDialog("dialog9"));

			yield return Wait(.5f);
		}

		base.OnMissionEnd();
	}

	/// <summary>
	/// Starts the turn and returns no coroutine.
	/// </summary>
	public override IEnumerator OnTurnStart(int turn, IgUnit.Side side) { StartTurn(); return null; }

	/// <summary>
	/// True while any unit whose original side is Team2 is alive in the pirate squad.
	/// </summary>
	bool CheckPirates()
	{
		foreach (IgUnit u in IgUnit.units)
		{
			if (u.originalSide == IgUnit.Side.Team2 && u.alive && u.squad == piratesSquad)
			{
				return true;
			}
		}
		return false;
	}

	protected override void OnDeserialized()
	{
		testMode = !true;

		base.OnDeserialized();

		// The door opened before the save, so the open clip is played and jumped to its end (time
		// = length), the container is hidden and the boss is reactivated.
		if (containerDoorIsOpened)
		{
			AnimationState open = container.animation[openContainerAnimation];
			if (open != null)
			{
				container.animation.Stop();
				container.animation.Play(openContainerAnimation);
				open.time = open.length;
			}

			container.SetRenderableFalseRecursively();
			boss.SetActiveRecursivelySafe(true);
			boss.OnGameDeserialized();
		}
	}
	/// <summary>
	/// Prefixes the part, so "dialog8" becomes "soma5_dialog8".
	/// </summary>
	protected virtual string GetNovellDialog(string part) { return "soma5_" + part; }
}
