/*
 * Runs a boss mission for teddy, bucket and sunny. The intro sweeps the camera over each boss,
 * waits for a tap while the KNDRW8_BOSS_SCENE hint is unchecked, and then restores the previous
 * camera state. The first boss death while spawnDoor is closed spawns a reinforcement group and
 * opens that door. Victory needs combat started, every enemy dead, the team alive and the door
 * open, and is checked on deaths and skill uses.
 */
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_W8 : IgMissionScript
{
	[DoNotSerialize]
	public IgSpawn spawnTeddy;

	[DoNotSerialize]
	public IgSpawn spawnBucket;

	[DoNotSerialize]
	public IgSpawn spawnSunny;

	[DoNotSerialize]
	public IgSpawn[] spawnBosses;

	[DoNotSerialize]
	public IgSpawn[] spawnEnemies;

	[Serialize]
	private IgUnit[] bosses;

	[DoNotSerialize]
	public IgDoor spawnDoor;

	/// <summary>
	/// Not saved; the door's open state also keeps OnBossDie from starting twice.
	/// </summary>
	[DoNotSerialize]
	private bool bossDieStarted;

	public override IEnumerator OnMissionInit()
	{
		IgMissionScript.SpawnTeamUnit(spawnTeddy);
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = IgMissionScript.SpawnTeamUnit(spawnBucket);
		IgMissionScript.SpawnTeamUnit(spawnSunny);
		this.bosses = IgMissionScript.SpawnEnemiesGroup(spawnBosses, false);
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using (new Cutscene(false))
		{
			yield return RandomSkipableDialog("kndr_w8_dialog1");
			// Camera state is captured before the sweep so it can be restored afterwards.
			IgCamera.State cameraState = IgSingletonMonoBehaviour<IgCamera>.i.state;
			IgCameraThread ct = new IgCameraThread();
			// For each boss: zoom out, look at the boss while zooming in over one second, then
			// hold for one second.
			foreach (IgUnit ignoreUnit in this.bosses)
			{
				ct.Add(new IgCameraZoom(0f, 1f));
				ct.Add(new IgCameraLookAt(ignoreUnit, 1f) & new IgCameraZoom(1f, 1f));
				ct.Add(new IgCameraWait(1f));
			}
			IgCameraTask lookAtBoss = ct;
			if (!IgSingletonClassic<IgPlayerProfile>.i.CheckHint(IgPlayerProfile.TutorialHint.KNDRW8_BOSS_SCENE))
			{
				// The tap wait is combined into the boss sweep only while the hint has not been
				// recorded.
				lookAtBoss |= new IgCameraWaitTapScreen(null);
			}
			yield return IgMissionScript.CameraEx(new IgCameraTask[]
			{
				lookAtBoss,
				new IgCameraChangeState(cameraState, 1f)
			});
			ShowTask(IgLocTag.TASK_KNDR_MISSION_3_02);
		}
		StartCombat();
		yield break;
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		CheckFinal();
		// CheckFinal runs first. With the door still closed, a boss death cannot win yet; it
		// starts the reinforcement scene instead.
		if (!this.spawnDoor.isOpen && !this.bossDieStarted && IgUtils.ArrayContains(this.bosses, e.victim))
		{
			this.bossDieStarted = true;
			Exec(OnBossDie());
		}
	}

	private IEnumerator OnBossDie()
	{
		using (new Cutscene())
		{
			IgMissionScript.SpawnEnemiesGroup(this.spawnEnemies, false);
			// The camera state saved before moving to the door is restored once the door is open.
			IgCamera.State cameraState = IgSingletonMonoBehaviour<IgCamera>.i.state;
			yield return IgMissionScript.CameraEx(new IgCameraTask[]
			{
				new IgCameraLookAt(this.spawnDoor, 1f) & new IgCameraZoom(0f, 1f)
			});
			yield return IgMissionScript.OpenDoor(this.spawnDoor);
			yield return IgMissionScript.CameraEx(new IgCameraTask[]
			{
				new IgCameraChangeState(cameraState, 1f)
			});
		}
		yield break;
	}

	private void CheckFinal()
	{
		if (!combatWasStarted)
		{
			return;
		}
		// Requires the door to be open, so killing every boss before the reinforcements arrive is
		// not enough to win.
		if (IgMissionScript.AllEnemiesIsDead() && IsTeamAlive() && this.spawnDoor.isOpen)
		{
			Exec(Final());
		}
	}

	private IEnumerator Final()
	{
		using (new Cutscene())
		{
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat)
			{
				yield break;
			}
			yield return WaitForIdle();
			TaskComplete();
			yield return RandomSkipableDialog("kndr_w8_dialog2");
		}
		StopMission();
		yield break;
	}

	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		if (IgMissionScript.IsCompletelyDead())
		{
			DefeatMissionEnd();
		}
	}

	public void OnGameEvent(IgGameEvent.SkillUse e)
	{
		// Re-checking on skill use covers a victory condition that becomes true without a death.
		CheckFinal();
	}
}
