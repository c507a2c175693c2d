/*
 * Sums shadow strength per grid cell from a serialized list of zones and lets probes sample it at
 * world positions, bilinearly blended and scaled by shadowFactor. Adding or removing a zone
 * rebuilds shadowGrid from every zone and marks all registered probes stale, as does changing
 * shadowFactor. shadowGrid is not serialized and is filled only by UpdateGrid.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SaveGameSerialize]
public class IgShadowMap {

    [DoNotSerialize]
    readonly Dictionary<int, float> shadowGrid = new Dictionary<int, float>();

    [SaveGameSerialize]
    public class ShadowZone {
        [Serialize]
        public int[] cells;

        [Serialize]
        public float shadow;
    }

    [Serialize]
    List<ShadowZone> shadowZones = new List<ShadowZone>();

    [DoNotSerialize]
    readonly HashSet<Probe> probes = new HashSet<Probe>();

    [DoNotSerialize]
    float shadowFactorValue = 1f;

    [DoNotSerialize]
    public float shadowFactor {
        get {
            return shadowFactorValue;
        }
        set {
            var val = Mathf.Clamp(value, 0f, 1f);
            if (val == shadowFactorValue) return;
            shadowFactorValue = val;
            UpdateProbes();
        }
    }

    /// <summary>
    /// Returns null for null or empty cells or a non-positive shadow; otherwise the returned zone
    /// is the handle RemoveZone takes.
    /// </summary>
    public object AddZone(IgCoord[] cells, float shadow) {
        if (cells == null || cells.Length == 0 || shadow <= 0f) return null;

        var ints = cells.Select(i => i.id);
        var result = new ShadowZone { cells = ints.ToArray(), shadow = shadow };
        shadowZones.Add(result);
        UpdateGrid();
        return result;
    }

    public void RemoveZone(object zone) {
        var shadowZone = zone as ShadowZone;
        if (shadowZone == null) return;
        shadowZones.Remove(shadowZone);
        UpdateGrid();
    }

    /// <summary>
    /// Overlapping zones add up: 0.6 and 0.7 on one cell store 1.3, which GetShadowFactor later
    /// caps at 1.
    /// </summary>
    public void UpdateGrid() {
        shadowGrid.Clear();

        foreach (var zone in shadowZones) {
            foreach (var i in zone.cells) {
                float shadow;
                if (!shadowGrid.TryGetValue(i, out shadow)) shadowGrid[i] = zone.shadow;
                else shadowGrid[i] = shadow + zone.shadow;
            }
        }
        UpdateProbes();
    }

    void UpdateProbes() {
        foreach (var probe in probes)
            probe.Changed();
    }

    float GetShadowFactor(int id) {
        float f;
        // A cell with no zone has no shadow.
        if (!shadowGrid.TryGetValue(id, out f)) return 0f;
        if (f > 1f) return 1f;
        return f;
    }

    /// <summary>
    /// z picks the first cell coordinate and x the second. Near a cell centre that cell is
    /// returned; otherwise the lower neighbour is chosen so the blend runs between two centres.
    /// With cellSize 2 and z 2.4, u is 1.2 and the offset -0.3, so cell 0 weighs 30% and cell 1
    /// weighs 70%.
    /// </summary>
    float GetShadowFactor(Vector3 position) {
        if (!IgGrid.isInstantiated) return 0f;
        var grid = IgGrid.i;
        var u = position.z / grid.cellSize;
        var v = position.x / grid.cellSize;
        var u2 = Mathf.FloorToInt(u);
        var v2 = Mathf.FloorToInt(v);
        u -= (u2 + 0.5f);
        v -= (v2 + 0.5f);
        if (Mathf.Abs(u) < 0.01f && Mathf.Abs(v) < 0.01f) return GetShadowFactor(IgCoord.Pack(u2, v2)) * shadowFactor;

        if (u < 0) {
            u2 -= 1;
            u = 1 + u;
        }
        if (v < 0) {
            v2 -= 1;
            v = 1 + v;
        }

        var a = GetShadowFactor(IgCoord.Pack(u2, v2));
        var b = GetShadowFactor(IgCoord.Pack(u2 + 1, v2));
        var c = GetShadowFactor(IgCoord.Pack(u2, v2 + 1));
        var d = GetShadowFactor(IgCoord.Pack(u2 + 1, v2 + 1));

        var e = Mathf.Lerp(a, b, u);
        var f = Mathf.Lerp(c, d, u);
        return Mathf.Lerp(e, f, v) * shadowFactor;
    }

    public class Probe {
        float lastProbe = -1f;
        Vector3 lastPosition;
        IgShadowMap map;

        public Probe(IgShadowMap map) {
            this.map = map;
            lastPosition = Vector3.zero;
            map.probes.Add(this);
        }

        public void Free() {
            if (map == null) return;
            if (map.probes.Contains(this)) map.probes.Remove(this);
            map = null;
        }

        public void Changed() {
            lastProbe = -1f;
        }

        /// <summary>
        /// Resamples only when the position moved or Changed reset lastProbe to -1, and changed
        /// reports a differing value. After Free it returns 0, flagging changed once.
        /// </summary>
        public float get(Vector3 position, out bool changed) {
            if (map == null) {
                changed = lastProbe != 0f;
                lastProbe = 0f;
                return lastProbe;
            }
            if (position == lastPosition && lastProbe >= 0f) {
                changed = false;
                return lastProbe;
            }
            lastPosition = position;
            var result = map.GetShadowFactor(position);
            changed = lastProbe != result;
            lastProbe = result;
            return result;
        }
    }
}
