/*
 * Runs a scripted mission with tutorial-style prompts. Init creates the special allies and the
 * listed enemies and selects the Grenade-class ally. The start cutscene walks each enemy along its
 * route, then walks the ally along bucketRoute and has it use its primary skill on the first
 * enemy. After that, an arrow points at the primary skill button. Once every enemy is dead, the
 * waypoint is activated, and reaching it with all living player units ends the mission in victory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_P1 : IgTutorialScript
{
	
	[SerializeField] [DoNotSerialize] bool fastMode = false;
	[Serialize] public IgSpecialMissioncript.SpecialSpawn[] spawns;

    [Serialize] public IgWaypoint waypoint1;

    [DoNotSerialize] public IgSpawn[] spawnEnemies;
	[Serialize] IgUnit[] enemies;

    [DoNotSerialize] public Transform point1;

    [DoNotSerialize] public IgPatrolRoute bucketRoute;

    public override IEnumerator OnMissionInit()
	{
        yield return IgSpecialMissioncript.OnMissionInitImpl(spawns);

        enemies = new IgUnit[spawnEnemies.Length];
        for (int i = 0; i < spawnEnemies.Length; i++)
            enemies[i] = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawnEnemies[i]);

        // Array.Find yields null when no spawn has a Grenade-class unit, so spawns must contain
        // one.
        IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = System.Array.Find(
            spawns, obj => obj.unit.parms.clas == IgUnit.Class.Grenade).unit;

        yield return null;
	}

	
	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		StartCombat();

		yield return null;
		yield return null;

        yield return Wait(1f);
        // WithHUD keeps the interface visible during this cutscene, so the tutorial arrow and
        // skill info can be shown in it.
        using (new Cutscene(CutsceneMode.WithHUD))
		{
			if (!fastMode)
				yield return RandomSkipableDialog("mex_p1_dialog1");
			yield return CameraEx((new IgCameraLookAt(point1.position, 1f)) & (new IgCameraZoom(0f, 1f)));

            foreach (var enemy in enemies)
            {
                yield return MoveUnitRoute(enemy, fastMode);
                enemy.personalRoute = null;
            }

            IgUnit bucket = System.Array.Find(spawns, obj => obj.unit.parms.clas == IgUnit.Class.Grenade).unit;
            Camera(new IgCameraLookAt(bucket, true));
            bucket.personalRoute = bucketRoute;
            yield return MoveUnitRoute(bucket, fastMode);
            bucket.personalRoute = null;
            // smbdy dies.
            yield return Wait(1f);
			IgSingletonMonoBehaviour<IgCombat>.i.TryUseSkill(bucket.parms.primary, enemies[0]);
			// Waits on visualAlive, so the script continues only after the enemy's death is shown,
			// not merely decided.
			while (enemies[0].visualAlive)
				yield return null;

            yield return WaitUnitBusy(bucket);
            yield return Wait(1f);
            // стрелка - выпили остальных
            var pref = TutorialPrefab(
                "Tutorial_Arrow_Right", IntantiatedPrefab.Parent.MainUI, "Tutorial_arrow_blinks",
                MakeSkillButtonPointerPosition(false, IgSkill.Type.Primary)
            );
            yield return ShowSkillInfo(false, IgSkill.Type.Primary);
            DestroyTutorialPrefab(pref);
			ShowTask(IgLocTag.TASK_TUTORIAL3_1);
		}
        // After the cutscene, all camera threads are stopped and the player gets camera control
        // back.
        IgSingletonMonoBehaviour<IgCamera>.instance.
            StopThreads().
            AddThread(new IgCameraUserControl());
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
        // The inactive-waypoint check keeps OnDieGroup from firing again once the waypoint is
        // active. Null entries in enemies count as dead.
        if (!waypoint1.isActive && enemies.ArrayContains(e.victim))
        {
            if (enemies.All(u => (u == null || !u.visualAlive)))
            {
                Exec(OnDieGroup());
            }
        }
	}
	
    public void OnGameEvent(IgGameEvent.Trigger ev)
    {
        // Needs the entering event to be for waypoint1 and CheckAllUnits to pass for the living
        // player units.
        if (ev.enter && waypoint1 == ev.trigger && waypoint1.CheckAllUnits(alivePlayerUnits))
        {
            Exec(OnReachWaypoint());
        }
    }


	IEnumerator OnDieGroup()
	{
        using (new Cutscene(false))
        {
			TaskComplete();
	        waypoint1.Activate();
            ShowTask(IgLocTag.TASK_MEX_MISSION_1_02, "ShowWaypoint");
            if (!fastMode)
                yield return ShowWaypoint();
        }
	}
	
	IEnumerator ShowWaypoint()
	{
        yield return LookAtTarget(waypoint1);
	}

    IEnumerator OnReachWaypoint()
    {
        using (new Cutscene(false))
        {
        yield return StopCombat(IgGameState.VICTORY);
        // If stopping combat did not succeed, the coroutine ends without StopMission.
        if (!successStopCombat) { yield break; }
        waypoint1.Deactivate();
		yield return IgMissionScript.WaitForIdle();
        TaskComplete();
        IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(waypoint1) & new IgCameraZoom(0.6f));
        yield return this.StartExtendedCoroutine(FinalDialog());
        }
        StopMission();
    }

    /// <summary>
    /// In fast mode nothing happens. Otherwise each living player unit stops aiming and turns to
    /// face the waypoint before the closing dialog.
    /// </summary>
    IEnumerator FinalDialog()
    {
        if (fastMode)
            yield break;
        foreach (var u in alivePlayerUnits)
        {
            u.StopAiming();
            u.FaceTarget(waypoint1.transform.position);
        }
        yield return RandomSkipableDialog("mex_p1_dialog2");
    }
}
