/*
 * Runs a mission in which the team must reach a waypoint while enemy reinforcements arrive. At
 * start, mine and bear-trap drop objects owned by the first Team2 unit are scattered over a
 * shuffled copy of the mines zone's cells. The waypoint is then shown and combat begins. A Team1
 * unit entering the trigger starts spawn preparation over three spawners; the wave is re-prepared
 * on every Team1 turn and played on Team2 turns. Victory comes once the full team stands at the
 * waypoint, and a team found completely dead at a turn start means defeat.
 */
using UnityEngine;
using System;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using LORROTEC.FendeTia.Ai.Units.Behaviours;

[SaveGameCoroutineSerialize]
public class SOMA_Mission_G9 : IgMissionScript
{
	[DoNotSerialize]
	public IgSpawn spawnTeddy;
	[DoNotSerialize]
	public IgSpawn spawnRose;
	[DoNotSerialize]
	public IgSpawn spawnSunny;

	[Serialize]
	public IgWaypoint waypoint;
	[Serialize]
	public IgCellTrigger trigger;

	[Serialize]
	public IgAutoSpawn spawn1;
	[Serialize]
	public IgAutoSpawn spawn2;
	[Serialize]
	public IgAutoSpawn spawn3;

	[DoNotSerialize]
	public IgZone mines;

	/// <summary>
	/// Set only after the intro, so CheckFinal cannot end the mission during it. It is cleared on
	/// victory, so the final runs once.
	/// </summary>
	[Serialize]
	bool canFinish;
	/// <summary>
	/// Stays -1 until the trigger is entered. It is then 1, grows by one each Team1 turn, and is
	/// passed as the wave's turn.
	/// </summary>
	[Serialize]
	int spawnTurn = -1;
	[Serialize]
	bool wasMineDialog;
	/// <summary>
	/// Kept so SkillUse can recognise a hit from a placed mine or trap.
	/// </summary>
	[Serialize]
	IgSkill[] mineSkills;

	public override IEnumerator OnMissionInit()
	{
		IgSingletonMonoBehaviour<IgGame>.i.selectedAllyUnit = SpawnTeamUnit(spawnTeddy);
		SpawnTeamUnit(spawnRose);
		SpawnTeamUnit(spawnSunny);
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

		IgUnit[] enemies = IgUnit.FindUnits(IgUnit.Side.Team2);
		if(enemies.Length > 0)
		{
			// With 5 cells, 5 / 2 is 2, so the first 2 shuffled cells get mines and the last 3 get
			// bear traps.
			IgCoord[] cells = IgUtils.ArrayClone(mines.cells);
			IgUtils.ArrayShuffle(cells);
			mineSkills = new IgSkill[cells.Length];
			for(int i = 0; i < cells.Length; ++i)
			{
				string skillName = i < cells.Length / 2 ? "mine" : "i_beartrap_all";
				// Skipped when there are no enemies, because the skills need an owner.
				IgSkill skill = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill(skillName), IgSkill.Type.Other, null, enemies[0]);
				mineSkills[i] = skill;
				skill.CalculateParametersFull();
				if(skill.onAttack != null)
					skill.CalculateParameters();
				IgSingletonMonoBehaviour<IgCombat>.i.AddDropObject(skill, cells[i]);
			}
		}

		using(new Cutscene(false))
		{
			waypoint.Activate();
			yield return ShowWaypoint();
			yield return RandomSkipableDialog("soma_g9_dialog1");
			ShowTask(IgLocTag.TASK_SOMA9_SURVIVE_TP, "ShowWaypoint");
		}
		canFinish = true;
		StartCombat();
	}

	IEnumerator ShowWaypoint()
	{
		yield return LookAtTarget(waypoint);
	}

	void CheckFinal()
	{
		if(canFinish && IsFullTeamAtWaypoint(waypoint))
		{
			canFinish = false;
			waypoint.Deactivate();
			Exec(SimpleVictoryFinal("soma_g9_dialog3"));
		}
	}

	public void OnGameEvent(IgGameEvent.StartTurn e)
	{
		if(IsCompletelyDead()) 
			DefeatMissionEnd();
	}

	/// <summary>
	/// The mine dialog plays once, when an originally Team1 target is hit by a placed skill or by a
	/// skill whose parent is one.
	/// </summary>
	public void OnGameEvent(IgGameEvent.SkillUse e)
	{
		CheckFinal();
		if(wasMineDialog || mineSkills == null)
			return;
		if(e.targets == null)
			return;
		if(e.targets.Any(t => t != null && t.originalSide == IgUnit.Side.Team1))
		{
			if(mineSkills.Contains(e.skill) || (e.skill.parent != null && mineSkills.Contains(e.skill.parent)))
			{
				wasMineDialog = true;
				Exec(MineDialog());
			}
		}
	}

	IEnumerator MineDialog()
	{
		using(new Cutscene(false))
			yield return RandomSkipableDialog("soma_g9_dialog2");
	}

	public void OnGameEvent(IgGameEvent.Trigger ev)
	{
		if(ev.enter && ev.trigger == waypoint)
			CheckFinal();
		if(ev.enter && ev.trigger == trigger && ev.unit.originalSide == IgUnit.Side.Team1 && spawnTurn < 0)
		{
			spawnTurn = 1;
			PrepareSpawns1();
		}
	}

	/// <summary>
	/// A unit whose patrol finishes drops its route and becomes a hunter.
	/// </summary>
	public void OnGameEvent(IgGameEvent.FinishBehavior ev)
	{
		if(ev.unit.Behaviour.BehaviourType == BehaviourType.Patrol)
		{
			IgUnit u = ev.unit.Unit.IgUnit;
			u.personalRoute = null;
			u.behaviourType = BehaviourType.Hunter;
		}
	}

	void PrepareSpawns1()
	{
		psps = IgAutoSpawn.PrepareSpawnParameters(spawnTurn, null, 
			new IgAutoSpawn[]
			{
				spawn1, 
				spawn2, 
				spawn3
			});
		IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
	}

	public override IEnumerator OnTurnStart (int turn, IgUnit.Side side)
	{
		if(side == IgUnit.Side.Team1 && spawnTurn > 0)
		{
			++spawnTurn;
			PrepareSpawns1();
		}
		else if(side == IgUnit.Side.Team2 && psps != null)
		{
			// ProcessSpawn runs detached and releases this pause when it is done.
			IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission += this;
			Exec(ProcessSpawn());
		}
		IgMissionScript.StartTurn();
		yield break;
	}

	IEnumerator ProcessSpawn()
	{
		IgAutoSpawn.UpdateSpawnParametersDublicate(ref psps);
		yield return IgAutoSpawn.SpawnCoroutine(psps, SpawnAnimationAI, false);
		// Nulling the parameters clears the indications and makes later Team2 turns skip spawning
		// until the next wave is prepared.
		psps = null;
		IgSingletonMonoBehaviour<IgGame>.i.UpdateSpawnIndications(psps);
		IgSingletonMonoBehaviour<IgGame>.instance.pauseByMission -= this;
	}

	IEnumerator SpawnAnimationAI(IgAutoSpawn asp, IgUnit u, IgCoord ep)
	{
		yield return SpawnSimpleAnimation(asp, u, ep);
		// Only units from spawn2 and spawn3 get an AI action after appearing.
		if(asp != spawn2 && asp != spawn3)
			yield break;
		yield return SpawnAIAction(u, this);
	}
}
