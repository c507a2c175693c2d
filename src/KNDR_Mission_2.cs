/*
 * Runs a mission as a chain of coroutines started by game events. Start-up shows the terminal and
 * starts combat. Operating a rocket-tank switch plays a cutscene that drives the tank, alerts
 * enemies near its path and opens the next switch in the chain. Operating the final switch hacks
 * the main terminal, spawns the bosses and walks them to free cells of the extraction zone. Once
 * every spawned boss is dead the elevator waypoint opens, and the mission is won when all living
 * player units stand on it. The flags rocketRide, movingTank and terminalHacked order these
 * coroutines, and OnDeserialized rebuilds the state that a save does not keep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class KNDR_Mission_2 : IgMissionScript
{
	
	/// <summary>
	/// Picks the argument to the tank's Move: FORWARD passes true and BACKWARD passes false.
	/// </summary>
	public enum RocketTankDirection
	{
		FORWARD,
		BACKWARD
	}

	[Serializable]
	[DoNotSerialize]
	public class RocketTankSwitch
	{
		/// <summary>
		/// The tank whose Move and victims counts the ride uses.
		/// </summary>
		public IgRocketTank tank;

		public IgSwitch swtch;

		public GameObject terminal;

		public GameObject stopLight;

		public RocketTankDirection direction;

		/// <summary>
		/// The switch this one opens once its ride is over, which chains the tanks. A null value
		/// ends the chain.
		/// </summary>
		public IgSwitch nextSwtch;

		/// <summary>
		/// Entering any info zone plays the switch explanation, and then every info zone is turned
		/// off.
		/// </summary>
		public IgCellTrigger infoZone;

		public GameObject electricalSparks;
	}

	/// <summary>
	/// One boss slot. The spawn is saved, and unit stays null until HackTerminal actually spawns
	/// it.
	/// </summary>
	[Serializable]
	public class Boss
	{
		[Serialize]
		public IgSpawn spawn;

		[Serialize]
		[HideInInspector]
		public IgUnit unit;
	}

	[DoNotSerialize]
	public RocketTankSwitch[] rocketTanks = new RocketTankSwitch[0];

	[Serialize]
	public Boss[] bosses = new Boss[0];

	[Serialize]
	public IgSwitch finalSwitch;

	[DoNotSerialize]
	public IgWaypoint waypointTerminal;

	[DoNotSerialize]
	public GameObject terminal;

	[DoNotSerialize]
	public IgWaypoint waypointElevator;

	[DoNotSerialize]
	public IgDoor doorElevator;

	[DoNotSerialize]
	public IgZone elevatorExtractionZone;

	/// <summary>
	/// The number of rows each player unit walks by in Final. For example, with the default 4, a
	/// unit on row 10 walks to row 6.
	/// </summary>
	[DoNotSerialize]
	public int bossSteps = 4;

	/// <summary>
	/// Holds the camera preview from ShowRockeTank, so that RocketTankRide can stop it before
	/// moving the camera itself.
	/// </summary>
	[DoNotSerialize]
	private IgCameraThread showRocket;

	/// <summary>
	/// True while a tank ride runs. It blocks new previews and holds back ShowWaypointElevator
	/// until the ride ends.
	/// </summary>
	[DoNotSerialize]
	private bool rocketRide;

	[Serialize]
	private bool terminalHacked;

	[DoNotSerialize]
	public ParticleSystem warheadsDownFX;

	[DoNotSerialize]
	public GameObject warheadsDownAnimation;

	/// <summary>
	/// Set only while the tank moves, so that a death by tank in that window alerts enemies at
	/// once.
	/// </summary>
	[DoNotSerialize]
	private RocketTankSwitch movingTank;

	[Serialize]
	public bool rocketVictims;

	/// <summary>
	/// Not saved; OnDeserialized works it out again from terminalHacked and the bosses.
	/// </summary>
	[DoNotSerialize]
	private bool elevatorShown;

	/// <summary>
	/// Terminals whose switch trigger is off are put in their stopped pose before any dialog, so
	/// inactive switches look off from the start.
	/// </summary>
	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
		using (new Cutscene(false))
		{
			RocketTankSwitch[] array = rocketTanks;
			foreach (RocketTankSwitch r in array)
			{
				if (!r.swtch.trigger.isActive)
				{
					TerminalDeactivate(r.terminal, false);
				}
			}
			yield return Dialog1();
			// The second argument matches the name of the ShowTerminal coroutine below, as the
			// later tasks match ShowBosses and ShowElevator, so keep each string in step with its
			// method.
			ShowTask(IgLocTag.TASK_KNDR_MISSION_2_01, "ShowTerminal");
			waypointTerminal.Activate();
			finalSwitch.trigger.Activate();
			yield return ShowTerminal();
		}
		StartCombat();
	}

	protected virtual IEnumerator Dialog1()
	{
		if (CheckRandomDialogRegim())
		{
			yield return RandomSkipableDialog("kndr2_dialog1");
		}
		else
		{
			yield return SkipableDialog(new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_2_A_SUNNY), new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_2_A_BUCKETS), new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_A_TEDDY), new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_2_A_ROSE));
		}
	}

	protected virtual IEnumerator Dialog2()
	{
		if (CheckRandomDialogRegim())
		{
			yield return RandomSkipableDialog("kndr2_dialog2");
		}
		else
		{
			yield return SkipableDialog(new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_2_B_ROSE), new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_2_B_CACTUS), new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_B_TEDDY));
		}
	}

	protected virtual IEnumerator Dialog3()
	{
		if (CheckRandomDialogRegim())
		{
			yield return RandomSkipableDialog("kndr2_dialog3");
		}
		else
		{
			yield return SkipableDialog(new Phrase(loudhailerDlg, IgLocTag.DLG_KNDR_MISSION_2_C_LOUDHAILER));
		}
	}

	/// <summary>
	/// The first time it runs, this plays the scripted exchange (or its random variant). After
	/// rocketVictims is set, each later call plays one line from a random player character, using a
	/// tag built by GetMissionPlayerTag.
	/// </summary>
	protected virtual IEnumerator Dialog4()
	{
		if (!rocketVictims)
		{
			if (CheckRandomDialogRegim())
			{
				yield return RandomSkipableDialog("kndr2_dialog4");
			}
			else
			{
				yield return SkipableDialog(new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_2_C_CACTUS), new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_2_C_ROSE));
			}
		}
		else
		{
			PlayerDlgChar chr = RandomPlayerDlg();
			yield return SkipableDialog(new Phrase(chr.id, GetMissionPlayerTag(chr)));
		}
		rocketVictims = true;
	}

	/// <summary>
	/// Builds the tag from the character name and makes it upper case. For example, a name of Rose
	/// gives DLG_KNDR_MISSION_2_D_ROSE.
	/// </summary>
	private static IgLocalizationTag GetMissionPlayerTag(PlayerDlgChar chr)
	{
		return new IgLocalizationTag(("DLG_KNDR_Mission_2_D_" + chr.name).ToUpper());
	}

	/// <summary>
	/// Yields the same tags that GetMissionPlayerTag builds, one for each entry in playerDlg, so
	/// every tag Dialog4 can ask for is listed.
	/// </summary>
	[LocalizationTag]
	private static IEnumerator LocalizationTags()
	{
		PlayerDlgChar[] array = playerDlg;
		foreach (PlayerDlgChar chr in array)
		{
			yield return GetMissionPlayerTag(chr);
		}
	}

	protected virtual IEnumerator Dialog5()
	{
		if (CheckRandomDialogRegim())
		{
			yield return RandomSkipableDialog("kndr2_dialog5");
		}
		else
		{
			yield return SkipableDialog(new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_2_E_BUCKET));
		}
	}

	protected virtual IEnumerator Dialog6()
	{
		if (CheckRandomDialogRegim())
		{
			yield return RandomSkipableDialog("kndr2_dialog6");
		}
		else
		{
			yield return SkipableDialog(new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_2_G_SUNNY), new Phrase(bucketDlg, IgLocTag.DLG_KNDR_MISSION_2_G_BUCKET), new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_G_TEDDY));
		}
	}

	protected virtual IEnumerator Dialog7()
	{
		if (CheckRandomDialogRegim())
		{
			yield return RandomSkipableDialog("kndr2_dialog7");
		}
		else
		{
			yield return SkipableDialog(new Phrase(sunnyDlg, IgLocTag.DLG_KNDR_MISSION_2_J_SUNNY), new Phrase(cactusDlg, IgLocTag.DLG_KNDR_MISSION_2_J_CACTUS), new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_J_TEDDY));
		}
	}

	protected virtual IEnumerator Dialog8()
	{
		yield return SkipableDialog(new Phrase(roseDlg, IgLocTag.DLG_KNDR_MISSION_2_F_ROSE));
	}

	protected virtual IEnumerator Dialog9()
	{
		yield return SkipableDialog(new Phrase(teddyDlg, IgLocTag.DLG_KNDR_MISSION_2_I_TEDDY));
	}

	/// <summary>
	/// An empty hook. The ride always waits on it after the tank stops, before the victim dialogs.
	/// </summary>
	protected virtual IEnumerator Dialog10()
	{
		yield break;
	}

	protected IEnumerator ShowTerminal()
	{
		yield return LookAtTarget(waypointTerminal);
	}

	public override void OnGameEvent(IgGameEvent.Death e)
	{
		base.OnGameEvent(e);
		// A tank kill during a ride alerts nearby enemies right away instead of waiting for the
		// ride to end.
		if (e.reason == IgUnit.DieReason.Tank && movingTank != null)
		{
			OnRocketEnd(movingTank.tank, movingTank.swtch.trigger.Coord);
		}
		// Runs once, on the first death after the final hack that leaves all bosses dead. A boss
		// whose spawn was skipped has a null unit and counts as dead, so only the spawned bosses
		// must die before the elevator opens.
		if (!elevatorShown && terminalHacked && Enumerable.All(bosses, (Boss x) => x.unit == null || x.unit.dead))
		{
			elevatorShown = true;
			Exec(ShowWaypointElevator());
		}
	}

	/// <summary>
	/// Returns early when the tank has no squads, so in that case even units near the tank path are
	/// not alerted. Otherwise it alerts every living unit whose original side is not Team1 and that
	/// either belongs to a listed squad or stands within Manhattan distance 3 of a tank coordinate.
	/// For example, a unit at (6,7) is 3 from (5,5) and is alerted.
	/// </summary>
	private void OnRocketEnd(IgRocketTank tank, IgCoord sw)
	{
		string[] squads = tank.squads;
		if (squads == null || squads.Length == 0)
		{
			return;
		}
		IgCoord[] coords = tank.coords;
		IgUnit[] array = IgUnit.units;
		Vector3 pos = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(sw);
		for (int i = 0; i < array.Length; i++)
		{
			IgUnit unit = array[i];
			if (!(unit == null) && !unit.dead && unit.originalSide != IgUnit.Side.Team1 && (Array.FindIndex(squads, (string obj) => obj == unit.squad) != -1 || CheckCoordNear(unit.coord, coords, 3)))
			{
				LORROTEC.FendeTia.Ai.Units.UnitAi unitAi = IgSingletonMonoBehaviour<IgAi>.i.GetUnitAIByIgUnit(unit) as LORROTEC.FendeTia.Ai.Units.UnitAi;
				if (unitAi != null && unitAi.Perception != null)
				{
					unitAi.Perception.EscalateState(LORROTEC.FendeTia.Ai.Units.PerceptionState.ReadyToFight);
					// From Hard difficulty up, alerted units also get a suspicious point of
					// weight 10 at the centre of the switch cell.
					if (IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty >= IgMissionDifficulty.HARD)
					{
						unitAi.Perception.AddSuspiciousPoint(pos, 10);
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns false for null or empty coords. Otherwise it returns true when any coordinate lies
	/// within md steps of coord.
	/// </summary>
	private bool CheckCoordNear(IgCoord coord, IgCoord[] coords, int md)
	{
		if (coords == null || coords.Length == 0)
		{
			return false;
		}
		return Array.FindIndex(coords, (IgCoord obj) => obj.ManhattanDistance(coord) <= md) != -1;
	}

	/// <summary>
	/// Trigger events are checked in order: a tank switch trigger, then the elevator waypoint, then
	/// the info zones. Only the first branch that matches runs.
	/// </summary>
	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		RocketTankSwitch rocketTankSwitch = Array.Find(rocketTanks, (RocketTankSwitch x) => x.swtch.trigger == e.trigger);
		if (rocketTankSwitch != null)
		{
			if (e.enter)
			{
				if (!rocketRide)
				{
					Exec(ShowRockeTank(rocketTankSwitch));
				}
			}
			else
			{
				// Leaving a switch trigger puts back the zoom that the preview changed.
				IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraRestoreZoom());
			}
		}
		else if (e.trigger == waypointElevator && e.enter)
		{
			// The victory sequence starts only once every living player unit stands on the
			// waypoint. A single unit entering alone does nothing.
			if (waypointElevator.CheckAllUnits(alivePlayerUnits))
			{
				e.unit.InterruptFollowPath();
				waypointElevator.Deactivate();
				Exec(Final());
			}
		}
		else
		{
			RocketTankSwitch rocketTankSwitch2 = Array.Find(rocketTanks, (RocketTankSwitch x) => x.infoZone == e.trigger);
			if (rocketTankSwitch2 != null)
			{
				RocketTankSwitch[] array = rocketTanks;
				foreach (RocketTankSwitch rocketTankSwitch3 in array)
				{
					if (rocketTankSwitch3.infoZone != null)
					{
						rocketTankSwitch3.infoZone.Deactivate();
					}
				}
				Exec(AboutRocketSwitch(rocketTankSwitch2));
			}
		}
	}

	/// <summary>
	/// Both checks run on every event. The final switch needs at least one unit on its trigger, and
	/// the first unit there becomes the hacker.
	/// </summary>
	public void OnGameEvent(IgGameEvent.Switch e)
	{
		RocketTankSwitch rocketTankSwitch = Array.Find(rocketTanks, (RocketTankSwitch x) => x.swtch == e.swtch);
		if (rocketTankSwitch != null)
		{
			Exec(RocketTankRide(rocketTankSwitch, rocketTankSwitch.swtch.GetOperator(), rocketTankSwitch.swtch.state));
		}
		if (e.swtch == finalSwitch && e.swtch.trigger.units != null && e.swtch.trigger.units.Length > 0)
		{
			IgUnit unit = e.swtch.trigger.units[0];
			finalSwitch.Hide();
			finalSwitch.trigger.Deactivate();
			Exec(HackTerminal(unit));
		}
	}

	/// <summary>
	/// Saves the camera state first, moves the camera while Dialog2 plays, waits for that move to
	/// finish, and then puts the saved state back.
	/// </summary>
	private IEnumerator AboutRocketSwitch(RocketTankSwitch rts)
	{
		using (new Cutscene(true))
		{
			yield return WaitForIdle();
			IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
			IgCameraThread wt = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(rts.terminal) & new IgCameraZoom(0.8f, 1f));
			yield return Dialog2();
			yield return wt;
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(state));
		}
	}

	private IEnumerator ShowRockeTank(RocketTankSwitch rts)
	{
		using (new Cutscene(true))
		{
			showRocket = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(rts.terminal) & new IgCameraZoom(0.8f));
			yield return showRocket;
		}
	}

	/// <summary>
	/// The order matters. movingTank is set before Move so deaths by tank are handled during the
	/// ride, and it is cleared afterwards. OnRocketEnd runs again once the tank stops. Victims in
	/// slot 0 pick Dialog3 ahead of slot 1, which picks Dialog4. The next terminal comes on only
	/// after this switch trigger is turned off.
	/// </summary>
	private IEnumerator RocketTankRide(RocketTankSwitch rts, IgUnit unit, bool forward)
	{
		using (new Cutscene(CutsceneMode.WithHUD))
		{
			if (showRocket != null)
			{
				showRocket.Stop();
				showRocket = null;
			}
			rocketRide = true;
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(rts.terminal, 0.5f) & new IgCameraZoom(0.8f, 0.5f));
			rts.swtch.Hide();
			// A null operator skips the hacking animation, but the terminal is still shut down and
			// the ride still goes ahead.
			if (unit != null)
			{
				yield return TerminalHacking(unit, rts.terminal);
			}
			TerminalDeactivate(rts.terminal, true);
			yield return Wait(0.5f);
			// The camera pull onto the tank is timed to the length of the sparks clip, so the two
			// end together.
			float sparks_anim_len = rts.electricalSparks.animation.clip.length;
			rts.electricalSparks.animation.Play();
			movingTank = rts;
			IgCameraThread thr = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(rts.tank, sparks_anim_len, true) & new IgCameraZoom(0.4f, sparks_anim_len));
			yield return new WaitForAnimation(rts.electricalSparks);
			if (rts.stopLight != null)
			{
				rts.stopLight.animation.Play();
			}
			yield return Wait(2f);
			yield return rts.tank.Move(rts.direction == RocketTankDirection.FORWARD);
			thr.Stop();
			OnRocketEnd(rts.tank, rts.swtch.trigger.Coord);
			movingTank = null;
			yield return Dialog10();
			if (rts.tank.victims[0] > 0)
			{
				yield return Dialog3();
			}
			else if (rts.tank.victims[1] > 0)
			{
				yield return Dialog4();
			}
			yield return Wait(0.5f);
			rts.swtch.trigger.Deactivate();
			if (rts.nextSwtch != null)
			{
				RocketTankSwitch next = Array.Find(rocketTanks, (RocketTankSwitch x) => x.swtch == rts.nextSwtch);
				if (next != null && next.terminal != null)
				{
					yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(next.terminal, 1f) & new IgCameraZoomFn(new float[] { 0.4f, 0.8f }, 1f));
					next.swtch.trigger.Activate();
					TerminalActivate(next.terminal, true);
					yield return Wait(1f);
				}
			}
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(unit, 0.5f) & new IgCameraZoomFn(new float[] { 0.4f, IgSingletonMonoBehaviour<IgCamera>.i.common.userZoom }, 0.5f));
			rocketRide = false;
		}
	}

	/// <summary>
	/// The camera move runs alongside Dialog5 and is awaited only afterwards. terminalHacked is set
	/// before the bosses spawn, so boss deaths from then on can open the elevator.
	/// </summary>
	private IEnumerator HackTerminal(IgUnit unit)
	{
		using (new Cutscene(true))
		{
			IgCameraThread waitCam = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(terminal, 0.5f) & new IgCameraZoom(0.8f, 0.5f));
			yield return Dialog5();
			yield return waitCam;
			yield return Wait(0.5f);
			yield return TerminalHacking(unit, terminal);
			TaskComplete();
			terminalHacked = true;
			TerminalDeactivate(terminal, true);
			Util.SetActiveRecursivelySafe(warheadsDownFX.gameObject, true);
			warheadsDownFX.Play();
			AudioSource fxSound = warheadsDownFX.GetComponent<AudioSource>();
			if (fxSound != null)
			{
				fxSound.Play();
			}
			Animation anim = warheadsDownAnimation.GetComponentRecursively<Animation>();
			if (anim != null)
			{
				anim.Play();
			}
			yield return Wait(1f);
			yield return Dialog8();
			yield return Wait(3f);
			Boss[] array = bosses;
			foreach (Boss bi in array)
			{
				// A boss whose spawn check fails keeps a null unit, and both the walk and the
				// death check skip it.
				if (IgCombat.CheckSpawnUnit(bi.spawn))
				{
					bi.unit = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(bi.spawn);
				}
			}
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(waypointElevator, 1f) & new IgCameraZoomFn(new float[] { 0.4f, 0.8f }, 1f));
			doorElevator.Unlock();
			doorElevator.Open();
			yield return WaitDoorIsOpen(doorElevator);
			IgGraph g = IgSingletonMonoBehaviour<IgGame>.i.graph;
			// Only cells whose graph node is not locked are used. Each spawned boss takes the next
			// of these cells in order, so the zone needs at least as many free cells as there are
			// spawned bosses.
			IgCoord[] extraction = Enumerable.ToArray(Enumerable.Where(elevatorExtractionZone.cells, (IgCoord x) => !g.IsNodeLocked(g.FindNodeIndexAt(x))));
			int extractionIdx = 0;
			Boss[] array2 = bosses;
			foreach (Boss bi in array2)
			{
				if (bi.unit != null)
				{
					IgCoord crd = extraction[extractionIdx++];
					UnitWalk(bi.unit, crd);
				}
			}
			// Waits one frame at a time until every spawned boss has stopped walking. Only then do
			// they get full action points and does the door close and lock behind them.
			while (!Enumerable.All(bosses, (Boss x) => x.unit == null || x.unit.isIdle))
			{
				yield return null;
			}
			Boss[] array4 = bosses;
			foreach (Boss bi in array4)
			{
				if (bi.unit != null)
				{
					bi.unit.SetupActionPoints(bi.unit.maxAp);
				}
			}
			doorElevator.Close();
			doorElevator.Lock();
			yield return Dialog6();
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(unit, 0.5f) & new IgCameraZoomFn(new float[] { 0.4f, IgSingletonMonoBehaviour<IgCamera>.i.common.userZoom }, 0.5f));
			ShowTask(IgLocTag.TASK_KNDR_MISSION_2_02, "ShowBosses");
		}
	}

	private IEnumerator ShowBosses()
	{
		// Looks at the middle of the bosses that are still alive, so the view follows the
		// survivors as they die.
		IgUnit[] aliveBosses = Enumerable.ToArray(Enumerable.Select(Enumerable.Where(bosses, (Boss x) => x.unit != null && x.unit.alive), (Boss x) => x.unit));
		yield return LookAtTarget(IgUtils.MiddleArray(aliveBosses));
	}

	/// <summary>
	/// Completes the boss task. The waypoint is turned on only when the game is idle and no tank
	/// ride is running. The dialog and the third task are skipped when every player unit already
	/// stands in the waypoint.
	/// </summary>
	private IEnumerator ShowWaypointElevator()
	{
		using (new Cutscene(true))
		{
			TaskComplete();
			while (!IgSingletonMonoBehaviour<IgGame>.i.IsIdle() || rocketRide)
			{
				yield return null;
			}
			waypointElevator.Activate();
			if (!waypointElevator.CheckAllUnits(alivePlayerUnits))
			{
				yield return Dialog9();
				ShowTask(IgLocTag.TASK_KNDR_MISSION_2_03, "ShowElevator");
				yield return ShowElevator();
			}
		}
	}

	private IEnumerator ShowElevator()
	{
		yield return LookAtTarget(waypointElevator);
	}

	/// <summary>
	/// If StopCombat does not succeed, it leaves without walking anyone or stopping the mission.
	/// Otherwise each living player unit walks bossSteps rows back into the elevator before
	/// StopMission.
	/// </summary>
	private IEnumerator Final()
	{
		using (new Cutscene(true))
		{
			yield return StopCombat(IgGameState.VICTORY);
			if (!successStopCombat)
			{
				yield break;
			}
			TaskComplete();
			IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(waypointElevator, 1f));
			doorElevator.Unlock();
			doorElevator.Open();
			yield return Dialog7();
			yield return WaitDoorIsOpen(doorElevator);
			IgUnit[] array = alivePlayerUnits;
			foreach (IgUnit u in array)
			{
				IgCoord crd = u.coord;
				crd.row -= bossSteps;
				UnitWalk(u, crd);
			}
			yield return WaitForIdle();
		}
		StopMission();
	}

	/// <summary>
	/// Plays the stop clip when there is an animation. The console sound plays only when withSound
	/// is true.
	/// </summary>
	private void TerminalDeactivate(GameObject t, bool withSound)
	{
		if (t != null && t.animation != null)
		{
			t.animation.Play("KOR_Terminal_stop");
		}
		if (withSound)
		{
			t.FindChild("console_sound").GetComponent<AudioSource>().Play();
		}
	}

	/// <summary>
	/// Plays the start clip and then queues the idle clip, so the terminal settles into its idle
	/// loop.
	/// </summary>
	private void TerminalActivate(GameObject t, bool withSound)
	{
		if (t != null && t.animation != null)
		{
			t.animation.Play("KOR_Terminal_start");
			t.animation.PlayQueued("KOR_Terminal_idle");
		}
		if (withSound)
		{
			t.FindChild("console_sound").GetComponent<AudioSource>().Play();
		}
	}

	/// <summary>
	/// The unit turns and waits until it is idle before the login sound plays. The wait then lasts
	/// as long as the value returned by PlayUse.
	/// </summary>
	private IEnumerator TerminalHacking(IgUnit unit, GameObject terminal)
	{
		unit.FaceTarget(terminal.transform.position);
		yield return WaitUnitIdle(unit);
		terminal.FindChild("login_sound").GetComponent<AudioSource>().Play();
		yield return Wait(unit.animator.PlayUse());
	}

	/// <summary>
	/// rocketTanks and elevatorShown are not saved. Terminal poses come back from the trigger
	/// states, and elevatorShown comes back from the bosses. This keeps an already shown elevator
	/// from showing again after a load. The warhead effect plays again without its sound or
	/// animation.
	/// </summary>
	protected override void OnDeserialized()
	{
		base.OnDeserialized();
		RocketTankSwitch[] array = rocketTanks;
		foreach (RocketTankSwitch a in array)
		{
			if (!a.swtch.trigger.isActive)
			{
				TerminalDeactivate(a.terminal, false);
			}
		}
		if (terminalHacked)
		{
			elevatorShown = Enumerable.All(bosses, (Boss x) => x.unit == null || x.unit.dead);
			TerminalDeactivate(terminal, false);
			Util.SetActiveRecursivelySafe(warheadsDownFX.gameObject, true);
			warheadsDownFX.Play();
		}
	}
}
