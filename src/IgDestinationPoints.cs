/*
 * Cell trigger marking destination cells with a movement-speed cap; Cells reads ids from the zone,
 * and settings are excluded from save-game serialization.
 */
using UnityEngine;

[SaveGameSerialize]
public class IgDestinationPoints : IgCellTrigger
{
    public enum Mode
    {
        Points,
        SamBoss
    }

    [SerializeField, DoNotSerialize] private bool _unlimitedSpeed;
    [SerializeField, DoNotSerialize] private int _maxSpeed = 3;
    [DoNotSerialize] public Mode mode = Mode.Points;

    [DoNotSerialize]
    public int[] Cells
    {
        get
        {
            if (zone == null) return new int[0];
            return zone.CellIds;
        }
    }

    public int MaxMovementSpeed => _maxSpeed;
    /// <summary>
    /// With unlimited speed set, yields 10000 in place of the configured cap, which defaults to 3.
    /// </summary>
    public int RealMaxMovementSpeed => _unlimitedSpeed ? 10000 : _maxSpeed;
    public bool UnlimitedSpeed => _unlimitedSpeed;

    public bool UnitAtPoint(IgUnit unit) => CheckUnit(unit);
}
