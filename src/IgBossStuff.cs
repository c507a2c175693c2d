/*
 * Helper routines that drive specific boss units by picking target cells from zones set on the
 * unit and firing its skills through the combat singleton. The Desperado routines read named
 * custom zones and return false without using a skill when the zone is missing. The Aden routine
 * runs as a coroutine: it turns the unit toward the best wall it finds, plays a special idle
 * animation, waits for it to end, then uses the secondary B skill on the unit itself.
 */
using System;
using System.Collections;
using System.Linq;
using LORROTEC.FendeTia.Ai.Units;
using UnityEngine;
using System.Collections.Generic;
public static class IgBossStuff {
    /// <summary>
    /// Static, so it is shared by every caller of DesperadoPrimaryTest. It starts false, so the
    /// first test call uses the "primary_right" zone and each later call switches sides.
    /// </summary>
    private static bool DesperadoPrimarySide = false;
    public static bool DesperadoPrimary(IgUnit desperado, bool leftSide) {
        string zoneKey = leftSide ? "primary_left" : "primary_right";
        IgZone zone = desperado.GetSkillCustomZone(zoneKey);
        if (!zone) {
            return false;
        }
        // The chosen side's zone is stored under "primary" before the skill fires at the zone's
        // first cell, so the zone must contain at least one cell.
        desperado.SetSkillCustomZone("primary", zone);
        IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(desperado.parms.primary, zone.cells[0]);
        return true;
    }
    public static void DesperadoPrimaryTest(IgUnit desperado) {
        DesperadoPrimary(desperado, DesperadoPrimarySide);
        DesperadoPrimarySide = !DesperadoPrimarySide;
    }
    public static bool DesperadoSecondaryATest(IgUnit desperado) {
        string zoneKey = "primary_left";
        IgZone zone = desperado.GetSkillCustomZone(zoneKey);
        if (!zone) {
            return false;
        }
        // RandomItem returns an index into cells, not a cell, which is why it is used as a
        // subscript below.
        int random = IgMath.RandomItem(zone.cells);
        IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(desperado.parms.secondaryA, zone.cells[random]);
        return true;
    }
    public static bool DesperadoSecondaryB(IgUnit desperado) {
        IgZone zone = desperado.GetSkillCustomZone(desperado.parms.secondaryB);
        if (!zone) {
            return false;
        }
        // Keeps only cells that the grid can find by id and that hold no drop object, so the skill
        // never targets an occupied or unknown cell.
        IgCoord[] coords =
            zone.cells.Where(c => IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(c.id) != -1 &&
                                  IgSingletonMonoBehaviour<IgCombat>.i.FindDropObjectAt(c) == null).ToArray();
        IgCoord[] randomCoords = {IgCoord.invalid, IgCoord.invalid, IgCoord.invalid};
        int currentCounter = 0;
        // Draws up to three distinct cells, removing each pick so it cannot repeat. For example,
        // with two free cells the array ends as {c1, c2, invalid}, and the unfilled slot is passed
        // to UseSkill as IgCoord.invalid.
        while (coords.Length > 0 && currentCounter < randomCoords.Length) {
            int random = IgMath.RandomItem(coords);
            randomCoords[currentCounter++] = coords[random];
            IgUtils.ArrayRemoveAt(ref coords, random);
        }
        if (currentCounter > 0) {
            IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(desperado.parms.secondaryB, randomCoords);
            return true;
        }
        return false;
    }
    public static void AdenAngerHealth(IgUnit aden) {
            RadicalRoutine.Create(AdenAngerHealthImpl(aden)).Run();
    }
    /// <summary>
    /// Runs as a coroutine, so the waits below spread the sequence over frames instead of blocking.
    /// </summary>
    private static IEnumerator AdenAngerHealthImpl(IgUnit aden) {
        Vector3 point = aden.position;
        float bestDirection;
        // Turning toward a wall happens only when FindBestWall reports a direction; otherwise the
        // unit keeps its facing and plays the "transitional" animation.
        bool foundDirection = SamBossAssaultAi.FindBestWall(point, aden.angle, out bestDirection, true);
        string aname = string.Empty;
        if (foundDirection) {
            aden.FaceTarget(point + IgMath.YawToDirection(bestDirection) * 5.0f);
            // Waits until the turn started by FaceTarget has finished, so the idle animation does
            // not cut it off.
            while (aden.IsBusy()) {
                yield return null;
            }
            // Random.Range with integer bounds excludes the upper bound, so each of the two idles
            // has an even chance.
            aname = UnityEngine.Random.Range(0, 2) == 0 ? "special_idle_1" : "special_idle_2";
        } else {
            aname = "transitional";
        }
        // PlaySpecialIdle returns the clip length, and the skill fires only after that time has
        // passed.
        float duration = aden.animator.PlaySpecialIdle(aname);
        yield return new WaitForSeconds(duration);
        IgSingletonMonoBehaviour<IgCombat>.instance.UseSkill(aden.parms.secondaryB, aden, false);
    }
}
