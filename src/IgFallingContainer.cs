/*
 * Plays a scripted falling container. It casts a shadow on its zone, falls with one of two clips
 * depending on whether anyone stands there, kills and buries units in the zone, and closes and
 * locks the linked door. killedAnyoneByContainer and the shadow zone handle are saved so that
 * OnDeserialized can restore the fallen pose.
 */
using System;
using System.Collections;

using UnityEngine;

[Serializable]
public class IgFallingContainerInfo
{
	public	IgSwitch		containerSwitch;
	public	GameObject		container;
	public	GameObject		containerFallEffect;
	public	IgZone			containerZone;
	public	IgDoor			containerDoor;
}

[SaveGameSerialize]
public class IgFallingContainer
{
	[DoNotSerialize]
	private static readonly string fallName			= "SEA_Falling_Container_fall";
	[DoNotSerialize]
	private static readonly string fallNoBloodName	= "SEA_Falling_Container_fall_noblood";

	[DoNotSerialize]
	private const float containerHeight = 0.35f * 2f * 2f * 2f;

	[Serialize]
	private bool   killedAnyoneByContainer = false;
	[Serialize]
	private object containerShadowZone = null;

	public void CreateShadowZone(IgFallingContainerInfo info)
	{
		containerShadowZone = IgGame.i.shadowmap.AddZone(info.containerZone.cells, 0.8f);
	}

	public IEnumerator Show(IgFallingContainerInfo info)
	{
		// move camera
		yield return IgCamera.i.AddThread(
			new IgCameraLookAt(info.container.transform.position, 1) &
			new IgCameraZoom(0, 1));
	}

	public IEnumerator FallingContainerScene(IgFallingContainerInfo info, Action onKilledEnemies)
	{
		// falling container
		killedAnyoneByContainer = HaveVictims(info);

		string animName = killedAnyoneByContainer ? fallName : fallNoBloodName;
		AnimationState fall = info.container.animation[animName];
		// If the chosen clip is missing, endTime is the current time and the waits below end at
		// once.
		float endTime = Time.time;

		if (fall != null)
		{
			info.container.animation.CrossFade(animName, 0.5f);
			endTime = Time.time + fall.length;
		}

		bool boom = false;
		// Animation events drive the scene: "effect" starts the fall particles, and "kill" ends
		// the first wait before the clip ends.
		IgAnimationEventHandler.Subscribe(info.container, e =>
		{
			switch (e.stringParameter)
			{
			case "effect":
				info.containerFallEffect.transform.particleSystem.Play();
				break;
			case "kill":
				boom = true;
				break;
			}
		});

		while (!boom && Time.time < endTime)
		{
			yield return null;
		}

		IgTutorialHacks.blockHints = true;

		IgGame.i.shadowmap.RemoveZone(containerShadowZone);

		foreach (IgCoord cell in info.containerZone.cells)
		{
			IgGame.i.SetLootOffset(cell, containerHeight);
		}

		var killedEnemies = KillByContainer(info);
		// Objects in the zone are affected both right after the kills and again once the game is
		// idle.
		IgCombat.i.AffectObjects(null, info.containerZone.cells, 0, true, null);

		yield return IgMissionScript.WaitForIdle();
		IgCombat.i.AffectObjects(null, info.containerZone.cells, 0, true, null);

		IgTutorialHacks.blockHints = false;

		// The callback fires only when a living Team2 unit was killed.
		if (killedEnemies && onKilledEnemies != null)
		{
			onKilledEnemies();
		}

		info.containerDoor.Close();
		info.containerDoor.Lock();

		while (Time.time < endTime)
		{
			yield return null;
		}

		while (info.containerFallEffect.transform.particleSystem.IsAlive(true))
		{
			yield return null;
		}

		IgUtils.SafeDestroy(ref info.containerFallEffect);
	}

	private bool HaveVictims(IgFallingContainerInfo info)
	{
		foreach (IgUnit u in IgUnit.units)
		{
			if (u.alive && info.containerZone.Check(u.coord))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Every unit in the zone, living or already dead, gets a blood spot and is buried. Only living
	/// units are killed, and the result is true only for a Team2 kill.
	/// </summary>
	private bool KillByContainer(IgFallingContainerInfo info)
	{
		bool result = false;

		foreach (IgUnit u in IgUnit.units)
		{
			if (info.containerZone.Check(u.coord))
			{
				if (u.alive)
				{
					IgUtils.PlayGeometricEffect(u, "Prefabs/FX/Hit/CHA_Blood_Splash_03_FX", "Hit_Container", u.position + (Vector3.up * 1f), Vector3.zero, 2f);
					u.Kill(IgUnit.DieReason.Container, true);
					u.resources.PlayDieSound();
					if (u.side == IgUnit.Side.Team2)
					{
						result = true;
					}
				}

				u.CreateBloodSpot(false);

				u.BuryDeadBody(null, true, true);
			}
		}
		return result;
	}

	/// <summary>
	/// Runs only when the door is closed, jumping the clip picked by the saved flag to its last
	/// frame and removing the effect.
	/// </summary>
	public void OnDeserialized(IgFallingContainerInfo info)
	{
		if (!info.containerDoor.isClosed)
		{
			return;
		}

		string animName = killedAnyoneByContainer ? fallName : fallNoBloodName;
		AnimationState fall = info.container.animation[animName];

		if (fall != null)
		{
			info.container.animation.Stop();
			info.container.animation.Play(animName);
			fall.time = fall.length;
		}

		IgUtils.SafeDestroy(ref info.containerFallEffect);
	}
}
