/*
 * Runs a mission where a switch drops a container onto a zone, killing every living unit under it.
 * A shadow zone marks the drop cells from mission start. FallingContainerScene picks a bloody or
 * clean fall clip from killedAnyoneByContainer, a saved flag that OnDeserialized uses to restore
 * the clip's end state. If any enemy is crushed, surviving enemies are put on alert. Victory is
 * checked on deaths and skill use, and defeat at each turn start.
 */
using UnityEngine;
using System.Collections;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G10 : IgMissionScript
{
    /// <summary>
    /// Loot offset applied to each zone cell after the drop, so loot rests on the container roof.
    /// </summary>
    [DoNotSerialize]
    const float containerHeight = 2.8f;

    [DoNotSerialize]
    public IgSpawn spawnSunny = null;

    [DoNotSerialize]
    public IgSpawn spawnValery = null;

    [DoNotSerialize]
    public IgSwitch containerSwitch = null;

    [DoNotSerialize]
    public GameObject container = null;

    [DoNotSerialize]
    public GameObject containerFallEffect = null;

    [DoNotSerialize]
    public IgZone containerZone = null;

    [DoNotSerialize]
    public IgDoor containerDoor = null;

    [Serialize]
    bool killedAnyoneByContainer;

    [DoNotSerialize]
    object containerShadowZone;

    [DoNotSerialize]
    static readonly string fallName = "SEA_Falling_Container_fall";

    [DoNotSerialize]
    static readonly string fallNoBloodName = "SEA_Falling_Container_fall_noblood";

    [Serialize]
    bool canFinish;

    public override IEnumerator OnMissionInit()
    {
        SpawnTeamUnit(spawnSunny);
        IgGame.i.selectedAllyUnit = SpawnTeamUnit(spawnValery);

        return null;
    }

    public override void OnGameEvent(IgGameEvent.Death e)
    {
        base.OnGameEvent(e);
        CheckFinal();
    }

    public void OnGameEvent(IgGameEvent.Trigger e)
    {
        if (e.enter)
        {
            // Entering the switch trigger pans the camera to the switch without waiting for it.
            if (e.trigger == containerSwitch.trigger)
            {
                IgCamera.i.AddThread(new IgCameraLookAt(containerSwitch));
            }
        }
    }

    public void OnGameEvent(IgGameEvent.Switch e)
    {
        if (e.swtch == containerSwitch)
        {
            // The switch is hidden and its trigger deactivated so the drop cannot run twice.
            containerSwitch.Hide(false);
            containerSwitch.trigger.Deactivate();

            Exec(FallingContainerScene());
        }
    }

    IEnumerator FallingContainerScene()
    {
        using (new Cutscene())
        {
            IgCamera.State state = IgCamera.i.state;

            yield return IgCamera.i.AddThread(
                new IgCameraLookAt(container.transform.position) &
                new IgCameraZoom(0)
            );

            // Chosen before the clip starts, from whoever is alive in the zone at that moment, on
            // any side.
            killedAnyoneByContainer = HaveVictims();

            string animName = killedAnyoneByContainer ? fallName : fallNoBloodName;

            AnimationState fall = container.animation[animName];
            // Defaults to now, so the time-based waits pass at once if the clip is missing.
            float endTime = Time.time;

            if (fall != null)
            {
                container.animation.CrossFade(animName, 0.5f);

                endTime = Time.time + fall.length;
            }

            bool boom = false;
            IgAnimationEventHandler.Subscribe(container, delegate(AnimationEvent e)
            {
                if (e.stringParameter == "kill")
                {
                    boom = true;
                }
                else if (e.stringParameter == "effect")
                {
                    containerFallEffect.transform.particleSystem.Play(true);
                }
            });

            // Waits for the clip's "kill" event or its end, whichever comes first.
            while (!boom && Time.time < endTime)
            {
                yield return null;
            }

            IgTutorialHacks.blockHints = true;
            IgGame.i.shadowmap.RemoveZone(containerShadowZone);
            foreach (IgCoord i in containerZone.cells)
            {
                IgGame.i.SetLootOffset(i, containerHeight);
            }

            // Units are killed before AffectObjects runs, which is called again after units go
            // idle.
            bool killedEnemies = KillByContainer();
            IgCombat.i.AffectObjects(null, containerZone.cells, 0, true, null);

            yield return WaitForIdle();

            IgCombat.i.AffectObjects(null, containerZone.cells, 0, true, null);

            IgTutorialHacks.blockHints = false;

            if (killedEnemies)
            {
                SetHunterMode();
            }

            containerDoor.Close();
            containerDoor.Lock();

            // The effect is destroyed only after the clip has finished and the particles have died
            // out.
            while (Time.time < endTime)
            {
                yield return null;
            }

            while(containerFallEffect.transform.particleSystem.IsAlive(true))
            {
                yield return null;
            }

            IgUtils.SafeDestroy(ref containerFallEffect);

            if (killedEnemies)
            {
                yield return RandomSkipableDialog("soma_g10_dialog2");
            }

            yield return IgCamera.i.AddThread(new IgCameraChangeState(state));
        }
    }

    bool HaveVictims()
    {
        foreach(IgUnit u in IgUnit.units)
        {
            if (u.alive && containerZone.Check(u.coord))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each unit in the zone, alive or dead, gets a blood spot and is buried, but only living ones
    /// are killed. Returns true if one of them was currently on Team2.
    /// </summary>
    bool KillByContainer()
    {
        bool killedEnemies = false;

        foreach(IgUnit u in IgUnit.units)
        {
            if (containerZone.Check(u.coord))
            {
                if (u.alive)
                {
                    IgUtils.PlayGeometricEffect(u, "Prefabs/FX/Hit/CHA_Blood_Splash_03_FX", "Hit_Container", u.position + new Vector3(0, 1, 0), Vector3.zero, 2);
                    u.Kill(IgUnit.DieReason.Container);
                    u.resources.PlayDieSound();

                    if (u.side == IgUnit.Side.Team2)
                    {
                        killedEnemies = true;
                    }
                }

                u.CreateBloodSpot(false);
                u.BuryDeadBody(null, true, true);
            }
        }

        return killedEnemies;
    }

    void SetHunterMode()
    {
        //эскалировать
        foreach (IgUnit u in IgUnit.units)
        {
            if (!u.alive || u.side != IgUnit.Side.Team2) continue;

            var ai = IgAi.i.GetUnitAIByIgUnit(u);
            // Units with no AI or no perception are skipped.
            if (ai == null || ai.Perception == null) continue;
            ai.Perception.EscalateState(LORROTEC.FendeTia.Ai.Units.PerceptionState.ReadyToFight);
            // Each enemy goes ready to fight, notes the switch with weight 3 as suspicious and
            // keeps its current spot as its return point.
            ai.Perception.AddSuspiciousPoint(containerSwitch.transform.position, 3);
            ai.Perception.SetReturnPoint(u.position);
        }
    }

    public override IEnumerator OnMissionStart()
    {
        IgCombatUI.instance.HideCounterPanel(this);

        containerShadowZone = IgGame.i.shadowmap.AddZone(containerZone.cells, 0.8f);

        using (new Cutscene())
        {
            yield return RandomSkipableDialog("soma_g10_dialog1");
            yield return LookAtTarget(container.transform.position);
        }

        ShowTask(IgLocTag.TASK_SOMA10_KILL_SURVIVE);
        // Set after the intro, and cleared when victory fires so it fires once.
        canFinish = true;
        StartCombat();
    }

    protected override void OnDeserialized()
    {
        base.OnDeserialized();

        IgCombatUI.instance.HideCounterPanel(this);

        // A closed door means the container already fell before the save.
        if (containerDoor.isClosed)
        {
            string animName = killedAnyoneByContainer ? fallName : fallNoBloodName;
            AnimationState fall = container.animation[animName];

            if (fall != null)
            {
                container.animation.Stop();
                container.animation.Play(animName);
                fall.time = fall.length;
            }

            IgUtils.SafeDestroy(ref containerFallEffect);
        }
    }

    void CheckFinal()
    {
        if (canFinish && AllEnemiesIsDead() && IsTeamAlive())
        {
            canFinish = false;
            Exec(SimpleVictoryFinal("soma_g10_dialog3"));
        }
    }

    public void OnGameEvent(IgGameEvent.SkillUse e)
    {
        CheckFinal();
    }

    public void OnGameEvent(IgGameEvent.StartTurn e)
    {
        if (IsCompletelyDead())
        {
            DefeatMissionEnd();
        }
    }
}
