/*
 * Before combat, places a trap drop object on each trapZone cell, using a skill created from the
 * first alive Team2 unit with that unit's upgrades. It then waits for units to go idle and starts
 * combat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IG.Ai.Combines;
using UnityEngine;

[SaveGameCoroutineSerialize]
public class MEX_Mission_mini_4 : IgMissionScript {

	[Serialize] public IgZone trapZone;
    [DoNotSerialize] public string trapSkill = "i_beartrap_all";

    public override IEnumerator OnMissionStart()
	{
        CreateTraps();
        yield return IgGame.i.WaitUnitsIdle();
		StartCombat();
	}

    void CreateTraps()
    {
        // With no zone, no cells or no alive enemy, no traps are placed and combat still starts.
        if (trapZone == null) return;
        IgCoord[] cells = trapZone.cells;
        if (cells == null || cells.Length == 0) return;
        IgUnit[] units = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
        if (units == null || units.Length == 0) return;
        IgUnit u = units[0];
        IgSkill skill = IgSkill.CreateSkill(IgDatabase.i.FindSkill(trapSkill), IgSkill.Type.Other, null, u);
        IgUnitParams.UpdateSkill(skill, u.GetUpgrades(), u.parms.specialUpgrades);
        for (int i = 0; i < cells.Length; ++i) IgCombat.i.AddDropObject(skill, cells[i]);
    }
}
