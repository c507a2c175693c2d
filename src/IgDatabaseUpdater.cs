/*
 * Reconciles a player's saved profile with the current game database, dropping or resetting
 * entries that refer to ammunition, shop items, missions or mission packs that no longer exist or
 * that the profile cannot use. OnUpdateDatabase runs the ammunition and item passes on the main
 * switchable data, then the mission pass on the whole data, and reports whether any pass changed
 * something. State arrays are shrunk in place through IgUtils.ArrayRemoveIf by ref. Per-unit
 * loadout arrays keep their length, with slots nulled or reset to defaults. All lookups go through
 * the shared IgDatabase.i instance.
 */
using System;

/// <summary>
/// Класс, отвечающий за обновление базы данных
/// </summary>
public class IgDatabaseUpdater
{
    /// <summary>
    /// Метод, обновляющий базу данных. Удаляет фантомные компоненты.
    /// </summary>
    public static bool OnUpdateDatabase(IgPlayerProfile prf, IgPlayerProfile.Data data)
    {
        bool res = false;

        IgPlayerProfile.Data.SwitchableData main = data.main;

        // Each pass is called to the left of || so it still runs after an earlier pass has
        // reported a change; res only records whether any of them modified data.
        res = UpdateAmmunition(prf, main) || res;
        res = UpdateItems(prf, main) || res;
        res = UpdateMissions(prf, data) || res;

        return res;
    }

    private static bool UpdateItems(IgPlayerProfile prf, IgPlayerProfile.Data.SwitchableData sdata)
    {
        bool res = false;
        // Item removal by the data object itself runs first, and its result is folded into res
        // like the pruning below.
        res = sdata.RemoveUnavailableItems(prf) || res;
        if (sdata.itemsStates != null && sdata.itemsStates.Length > 0)
        {
            res = IgUtils.ArrayRemoveIf<IgPlayerProfile.ShopState>(
                ref sdata.itemsStates,
                (i) =>
                {
                    // Null state entries are dropped outright, as are states whose shop item is
                    // missing or unavailable to this profile.
                    if (i == null) return true;

                    IgDatabase.ShopItem shopItem = IgDatabase.i.FindShopItemById(i.id);
                    return shopItem == null || !shopItem.IsAvailable(prf);
                }) || res;
        }

        if (sdata.unitInfos != null && sdata.unitInfos.Length > 0)
        {
            for (int i = 0; i < sdata.unitInfos.Length; i++)
            {
                IgPlayerProfile.UnitInfo uinfo = sdata.unitInfos[i];

                if (uinfo == null || uinfo.desc == null || uinfo.desc.items == null || uinfo.desc.items.Length == 0)
                    continue;

                // Unit item slots keep their positions: matching entries are replaced with null
                // instead of being removed, and null or empty ids are left untouched.
                res = IgUtils.ArrayReplaceIf<string>(
                    uinfo.desc.items,
                    (obj) =>
                    {
                        if (String.IsNullOrEmpty(obj)) return false;

                        IgDatabase.ShopItem item = IgDatabase.i.FindShopItemById(obj);

                        return (item == null || !item.IsAvailable(prf));
                    },
                    null) || res;
            }
        }

        return res;
    }

    private static bool UpdateAmmunition(IgPlayerProfile prf, IgPlayerProfile.Data.SwitchableData sdata)
    {
        bool res = false;

        if (sdata.ammunition != null && sdata.ammunition.Length > 0)
        {
            // Ammunition ids are removed when the database has no entry for them or the profile
            // cannot use them.
            res = IgUtils.ArrayRemoveIf<string>(
                ref sdata.ammunition,
                (i) =>
                {
                    IgDatabase.Ammunition ammo = IgDatabase.i.FindAmmunitionById(i);

                    if (ammo == null || !ammo.IsAvailable(prf))
                        return true;

                    return false;
                }) || res;
        }

        if (sdata.ammosStates != null && sdata.ammosStates.Length > 0)
        {
            res = IgUtils.ArrayRemoveIf<IgPlayerProfile.ShopState>(
                ref sdata.ammosStates,
                (i) =>
                {
                    IgDatabase.Ammunition ammo = IgDatabase.i.FindAmmunitionById(i.id);

                    return ammo == null || !ammo.IsAvailable(prf);
                }) || res;
        }

        if (sdata.unitInfos != null && sdata.unitInfos.Length > 0)
        {
            for (int i = 0; i < sdata.unitInfos.Length; i++)
            {
                IgPlayerProfile.UnitInfo uinfo = sdata.unitInfos[i];

                if (uinfo == null || uinfo.desc == null || uinfo.desc.ammunitions == null || uinfo.desc.ammunitions.Length == 0)
                    continue;

                // Units without a default loadout in the database are skipped, so their slots are
                // never reset.
                string[] defAmmo = IgDatabase.i.GetDefaultAmmunition(uinfo.id);
                if (defAmmo == null)
                    continue;

                for (int j = 0; j < uinfo.desc.ammunitions.Length; j++)
                {
                    string ammoId = uinfo.desc.ammunitions[j];

                    // A slot that is empty and also empty in the defaults is left as it is.
                    if (String.IsNullOrEmpty(ammoId) && j < defAmmo.Length && String.IsNullOrEmpty(defAmmo[j]))
                        continue;

                    IgDatabase.Ammunition ammo = IgDatabase.i.FindAmmunitionById(ammoId);
                    IgDatabase.AmmunitionSource ammoSource = IgDatabase.i.FindAmmunitionSource(ammoId);

                    // A slot is reset when its ammo has no source at all, or when it lies within
                    // the defaults, differs from the default, and is missing or unavailable.
                    // Example: with defaults of length 2, slot 2 holding an unknown id becomes
                    // null, and slot 0 holding an unavailable non-default id becomes defAmmo[0].
                    if (ammoSource == null || (ammoSource != null && j < defAmmo.Length && ammoId != defAmmo[j] && (ammo == null || !ammo.IsAvailable(prf))))
                    {
                        if (j < defAmmo.Length)
                        {
                            if (ammoSource == null) IgDebug.Log("Ammo {0} is no more present in game files!", (j < defAmmo.Length) ? defAmmo[j] : null);
                            if (ammoSource != null) IgDebug.Log("Ammo {0} is no more available for player!", (j < defAmmo.Length) ? defAmmo[j] : null);
                            uinfo.desc.ammunitions[j] = defAmmo[j];
                        }
                        else uinfo.desc.ammunitions[j] = null;

                        res = true;
                    }
                }
            }
        }

        return res;
    }

    private static bool UpdateMissions(IgPlayerProfile prf, IgPlayerProfile.Data data)
    {
        // Missions are dropped when the database lacks them or they belong to no pack.
        bool res = IgUtils.ArrayRemoveIf<IgPlayerProfile.MissionStatus>(
            ref data.missions,
            (m) =>
            {
                IgDatabase.Mission mis = IgDatabase.i.GetMissionByIdentificator(m.id);
                return (mis == null || mis.pack == null);
            });

        res = IgUtils.ArrayRemoveIf<IgPlayerProfile.PackStatus>(
            ref data.packsProgress,
            (p) =>
            {
                // Bought packs are kept even when their pack is gone or empty.
                if (p.wasbuy) return false;

                IgDatabase.MissionPack pack = IgDatabase.i.GetMissionPackByIdentificator(p.id);
                return (pack == null || pack.isEmpty);
            })
            || res;

        // For kept bought packs whose pack is missing or empty, the unlock flag is cleared
        // instead, and that counts as a change.
        foreach (var p in data.packsProgress)
        {
            if (p.wasbuy)
            {
                IgDatabase.MissionPack pack = IgDatabase.i.GetMissionPackByIdentificator(p.id);
                if (pack == null || pack.isEmpty)
                {
                    if (p.wasunlock)
                    {
                        p.wasunlock = false;
                        res = true;
                    }
                }
            }
        }

        return res;
    }
}
