/*
 * Ties a door to the player switch, remote switch and enemy cell trigger that open it, and runs
 * the scripted opening that kills units standing in the door zone.
 */
using System;
using System.Collections;

using UnityEngine;

[Serializable]
public class IgDoorControl
{
	public	IgDoor			door;
	public	IgSwitch		playerSwitch;
	public	IgSwitch		remoteSwitch;
	public	IgCellTrigger	enemyTrigger;

	public void DisableSwitches()
	{
		DisableSwitch(playerSwitch);
		DisableSwitch(remoteSwitch);

		if (enemyTrigger != null)
		{
			enemyTrigger.Deactivate();
		}
	}

	private void DisableSwitch(IgSwitch s)
	{
		if (null == s)
		{
			return;
		}

		s.Hide(false);
		s.trigger.Deactivate();
	}

	/// <summary>
	/// Runs inside a cutscene scope. It optionally focuses the camera, unlocks and opens the door,
	/// kills units in its zone after two seconds, waits for the door to finish opening, relocks it
	/// and restores the saved camera state.
	/// </summary>
	public IEnumerator OpenDoor(bool moveCamera)
	{
		using (new IgMissionScript.Cutscene(true))
		{
		IgCamera.State state = IgCamera.i.state;

		if (moveCamera)
		{
			yield return IgCamera.i.AddThread(
				new IgCameraLookAt(door.gameObject, 2) &
				new IgCameraZoom(0, 2));
		}

		door.Unlock();
		door.Open();
		yield return IgMissionScript.Wait(2);
		KillByDoor();
		yield return IgMissionScript.WaitDoorIsOpen(door);
		door.Lock();

		if (moveCamera)
		{
			yield return IgCamera.i.AddThread(
				new IgCameraChangeState(state));
		}
		}
	}

	private void KillByDoor()
	{
		if (null == door.zone)
		{
			return;
		}

		foreach (IgUnit unit in IgUnit.aliveUnits)
		{
			if (door.zone.Check(unit.coord))
			{
				unit.stateArmor = 0;
				unit.Kill(IgUnit.DieReason.Door, true);
				unit.resources.PlayDieSound();
			}
		}
	}

	public static void OnGameEvent(IgGameEvent.Trigger e, IgDoorControl[] doors, IgMissionScript script)
	{
		// Only a Team2 unit stepping on a door's enemy trigger counts, and that unit stops
		// following its path.
		IgDoorControl door = Array.Find(doors, x => x.enemyTrigger == e.trigger && e.unit.side == IgUnit.Side.Team2);

		if (door != null)
		{
			e.unit.InterruptFollowPath();
			door.DisableSwitches();
			script.Exec(door.OpenDoor(true));
		}
	}

	public static void OnGameEvent(IgGameEvent.Switch e, IgDoorControl[] doors, IgMissionScript script)
	{
		IgDoorControl door = Array.Find(doors, x => x.playerSwitch == e.swtch || x.remoteSwitch == e.swtch);

		if (door != null)
		{
			door.DisableSwitches();
			// The camera moves only when the remote switch was used.
			script.Exec(door.OpenDoor(door.remoteSwitch == e.swtch));
		}
	}
}
