/*
 * Places the skirmish's world hazards at setup: barrels share one world skill, bear traps and
 * mines become drop objects, and each falling container gets its own runtime state. The arrays
 * containers and containersData are matched by index, as are mineFields, mineFieldsSwitches and
 * mineFieldsObjects. Initialize builds this state and MissionStartInitialize then uses
 * containersData, so they must run in that order. The two Check methods match a switch event by
 * index, hide and deactivate that switch, and start a camera cutscene. OnDeserialized rebinds the
 * saved container state to the scene's container info.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class IgSOMASkirMission01Base : IgMissionScript
{
	[SerializeField, DoNotSerialize] protected string spawnListAsset;

	/// <summary>
	/// Switch i controls mineFields[i] and the drop objects stored at mineFieldsObjects[i].
	/// </summary>
	[SerializeField, DoNotSerialize] private IgSwitch[] mineFieldsSwitches = new IgSwitch[0];
	[SerializeField, DoNotSerialize] private IgZone[] mineFields = new IgZone[0];
	[SerializeField, DoNotSerialize] private IgZone[] barrels = new IgZone[0];
	[SerializeField, DoNotSerialize] private IgZone traps;
	[SerializeField, DoNotSerialize] private IgFallingContainerInfo[] containers = new IgFallingContainerInfo[0];

	[Serialize] protected IgSpawnList spawnList = new IgSpawnList();
	[SerializeField] protected IgSpawnList.SpawnPlace[] spawnPlaces = new IgSpawnList.SpawnPlace[0];
	/// <summary>
	/// One entry per mine field, null where the zone is null; Initialize rebuilds it.
	/// </summary>
	[Serialize] private List<IgCombat.DropObject[]> mineFieldsObjects;
	[Serialize] private IgFallingContainer[] containersData = new IgFallingContainer[0];

	protected void Initialize(bool activateMines = true)
	{
		if (barrels != null)
		{
			// A single skill instance is created and fully calculated once, then shared by every
			// barrel drop object.
			IgSkill barrelsSkill = IgSkill.CreateSkill(IgDatabase.i.FindSkill("soma_barrels"), IgSkill.Type.World, null);
			barrelsSkill.CalculateParametersFull();
			foreach (IgZone barrel in barrels)
			{
				IgCombat.i.AddDropObject(barrelsSkill, barrel.cells, barrel.transform.position, barrel.transform.eulerAngles.y);
			}
		}

		if (traps != null)
		{
			CreateDropObjects(traps.cells, "i_beartrap_all", true);
		}

		mineFieldsObjects = new List<IgCombat.DropObject[]>();
		
		for (int i = 0 ; i < mineFields.Length ; i++)
		{
			// A null zone still adds a null entry, so the indices keep lining up with mineFields
			// and mineFieldsSwitches.
			mineFieldsObjects.Add(mineFields[i] != null ? CreateDropObjects(mineFields[i].cells, "kndr_mine", activateMines) : null);
		}
		
		// Reallocated with a fresh container object per info, so any earlier container state is
		// replaced.
		containersData = new IgFallingContainer[containers.Length];
		for (int i = 0 ; i < containers.Length ; i++)
		{
			containersData[i] = new IgFallingContainer();
		}

		IgSpawnList.CheckSpawnPlaces(spawnPlaces);
		IgCombatUI.i.ShowCounterPanelSkirmish(this);
	}

	protected void CheckContainerSwitch(IgGameEvent.Switch e)
	{
		for (int i = 0 ; i < containers.Length ; i++)
		{
			IgSwitch swtch = containers[i].containerSwitch;
			if (e.swtch == swtch)
			{
				swtch.Hide(false);
				swtch.trigger.Deactivate();
				// The switch is hidden and its trigger deactivated before the container cutscene
				// starts.
				Exec(FallingContainerScene(i));
			}
		}
	}

	protected void CheckMineFieldSwitch(IgGameEvent.Switch e, bool activate = false)
	{
		for (int i = 0 ; i < mineFieldsSwitches.Length ; i++)
		{
			IgSwitch swtch = mineFieldsSwitches[i];
			if (e.swtch == swtch)
			{
				swtch.Hide(false);
				swtch.trigger.Deactivate();
				// A null zone starts no cutscene.
				if (mineFields[i] != null)
					Exec(ActivateObjectsScene(mineFieldsObjects[i], mineFields[i].transform.position, activate));
			}
		}
	}

	static IEnumerator ActivateObjectsScene(IgCombat.DropObject[] objects, Vector3 lookAtPoint, bool activate)
	{
		using (new Cutscene(true))
		{
			// The camera state is captured first so it can be restored once the look-at, zoom and
			// one-second pause have finished.
			IgCamera.State state = IgCamera.i.state;
			yield return IgCamera.i.AddThread(new IgCameraLookAt(lookAtPoint, 1.0f) & new IgCameraZoom(0.0f, 1.0f));
			if (objects != null)
				foreach (IgCombat.DropObject obj in objects)
					obj.Activate(activate);
			yield return Wait(1.0f);
			yield return IgCamera.i.AddThread(new IgCameraChangeState(state));
		}
	}

	protected void MissionStartInitialize()
	{
		ShowChallengesPanel();
		for (int i = 0 ; i < containers.Length ; i++)
		{
			// Indexes containersData, so Initialize must already have sized it to
			// containers.Length.
			containersData[i].CreateShadowZone(containers[i]);
		}
	}
	
	protected IEnumerator FallingContainerScene(int id)
	{
		IgFallingContainerInfo container = containers[id];
		IgFallingContainer containerData = containersData[id];

		using (new Cutscene(true))
		{
			IgCamera.State state = IgCamera.i.state;
			yield return containerData.Show(container);
			yield return containerData.FallingContainerScene(container, null);
			yield return IgCamera.i.AddThread(new IgCameraChangeState(state));
		}

		// Runs after the cutscene ends: container 0 disables Spawn9, container 1 disables Spawn1,
		// and any other id disables nothing.
		if (id == 0)
		{
			spawnList.DisableSpawn("Spawn9");
		}
		else if (id == 1)
		{
			spawnList.DisableSpawn("Spawn1");
		}
	}
	
	protected override void OnDeserialized()
	{
		OnDeserializeSkirmish(spawnList);
		
		// containers is not serialized but containersData is, so each loaded container state is
		// paired again with its scene info.
		for (int i = 0 ; i < containers.Length ; i++)
		{
			containersData[i].OnDeserialized(containers[i]);
		}
	}
	
	public override bool CanResurrectByPhoenixAnyAlly()
	{
		return false;
	}

	public override IgStats.MissionMode GetMode()
	{
		return IgStats.MissionMode.SkirmishOther;
	}
}
