/*
 * Minefield exit mission: it spawns one team unit and places a mine on every cell of the mines
 * zone, owned by the first Team2 unit. It then activates a waypoint, and victory plays when an
 * original team unit enters it.
 */
using System.Collections;
using UnityEngine;

//минное поле - выход
[SaveGameCoroutineSerialize]
public class SOMA_Mission_G11 : IgMissionScript
{
	[SerializeField][DoNotSerialize] public IgSpawn spawnBucket = null;
	/// <summary>
	/// Unlike the other references, the waypoint is saved.
	/// </summary>
	[SerializeField][Serialize] public IgWaypoint wayPoint = null;
	[SerializeField][DoNotSerialize] public IgZone mines = null;

	public override IEnumerator OnMissionInit()
	{
		IgGame.i.selectedAllyUnit = SpawnTeamUnit(spawnBucket);
		return null;
	}

	public override IEnumerator OnMissionStart()
	{
		IgCombatUI.instance.HideCounterPanel(this);

		IgUnit[] enemies = IgUnit.FindUnits(IgUnit.Side.Team2);
		// With no enemies no mines are placed, since each mine needs an owner.
		if (enemies.Length > 0)
		{
			foreach (IgCoord zonePoint in mines.cells)
			{
				IgSkill skill = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.i.FindSkill("mine"), IgSkill.Type.Other, null, enemies[0]);
				skill.CalculateParametersFull();
				// A second parameter pass runs only when the skill has an onAttack.
				if (skill.onAttack != null)
				{
					skill.CalculateParameters();
				}
				IgCombat.i.AddDropObject(skill, zonePoint);
			}
		}

		using (new Cutscene())
		{
			yield return RandomSkipableDialog("soma_g11_dialog1");

			wayPoint.Activate();

			ShowTask(IgLocTag.TASK_SOMA11_SURVIVE_TP,"ShowWaypoint");
			yield return ShowWaypoint();
		}

		StartCombat();
	}

	IEnumerator ShowWaypoint()
	{
		yield return LookAtTarget(wayPoint);
	}

	public void OnGameEvent(IgGameEvent.Trigger e)
	{
		if (e.trigger == wayPoint)
		{
			if (e.enter)
			{
				// Only units whose original side is Team end the mission; their path is
				// interrupted first.
				if (e.unit.originalSide == IgUnit.Side.Team)
				{
					e.unit.InterruptFollowPath();
					Exec(SimpleVictoryFinal("soma_g11_dialog2"));
				}
			}
		}
	}
}
