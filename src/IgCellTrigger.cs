/*
 * Tracks which units of a chosen side stand inside a grid cell or zone, listening to global game
 * events for moves, deaths and spawns. ProcessUnit adds or removes each reported unit, counts
 * entries, calls the virtual hooks and the onEnter/onExit events, fires a Trigger game event, and
 * can switch the trigger off on enter or exit. Inactive triggers ignore all units. Activating, or
 * starting while active, rescans every unit so ones already standing in the area are caught.
 */
using System;
using UnityEngine;

[SaveGameSerialize]
public class IgCellTrigger : MonoBehaviour {
	
    /// <summary>
    /// Any disables the side filter; the other values are cast straight to IgUnit.Side in
    /// ProcessUnit, so their numbers are what get compared.
    /// </summary>
    public enum Side { Any = -1, Team1 = 0, Team2 = 1 }
    public enum AutoDeactivate { Never, OnEnter, OnExit };
	
    [DoNotSerialize, HideInInspector] public event Action<IgUnit> onEnter;
    [HideInInspector, DoNotSerialize] public event Action<IgUnit> onExit;
    
	[Serialize, SerializeField] protected bool _active = true;
	[SerializeField, DoNotSerialize] protected AutoDeactivate autoDeactivate = AutoDeactivate.Never;
	[SerializeField, DoNotSerialize] protected Side side = Side.Team2;
    [SerializeField, DoNotSerialize] public IgZone zone;
	/// <summary>
	/// Membership list; state is true while it is non-empty.
	/// </summary>
	[Serialize] IgUnit[] unitsInTrigger = new IgUnit[0];
    /// <summary>
    /// Counts entries only; exits never decrease it.
    /// </summary>
    [Serialize] int _counter;
    [DoNotSerialize] IgCoord coord;

    public AutoDeactivate TriggerAutoDeactivate { get { return autoDeactivate; } }
    public Side TriggerSide { get { return side; } }
    /// <summary>
    /// Prefers the zone's cell nearest its center, falling back to the cell under the transform
    /// recorded in Awake when there is no zone or it returns an invalid coord.
    /// </summary>
    public IgCoord Coord {
        get {
            IgCoord coord = IgCoord.invalid;
            if (zone) {
                coord = zone.NearestToCenterCell();
            }
            if (coord.isValid)
                return coord;
            return this.coord;
        }
    }

    public bool isActive { get { return _active; } }
    /// <summary>
    /// Value of state just before the latest add or remove.
    /// </summary>
    [DoNotSerialize] public bool stateBefore { get; private set; }
    public bool state { get { return unitsInTrigger.Length > 0; } }
    public int counter { get { return _counter; } }
	public IgUnit[] units { get { return unitsInTrigger; } }
    
    [SerializeField, DoNotSerialize] public Color color = Color.green;
	[SerializeField, DoNotSerialize] public bool snapToGrid = true;
    
    public void Activate() {
        var before = _active;
        _active = true;
        if (!before) {
            OnActivate();
            // Rescans all units through Invoke with zero delay, so units already inside are picked
            // up without waiting for them to move.
            Invoke("CheckOnActivate", 0f);
        }
    }
    
    public void Deactivate() {
        var before = _active;
        _active = false;
        if (before) {
            OnDeactivate();
        }
    }

	public bool CheckUnit(IgUnit unit) {
		return Array.IndexOf(unitsInTrigger, unit) != -1;
	}

	public bool CheckAllUnits(IgUnit[] units) {
		foreach (var u in units) {
			if (Array.IndexOf(unitsInTrigger, u) == -1) {
				return false;
			}
		}
		return true;
	}

	public bool CheckAnyUnits(IgUnit[] units) {
		foreach (var u in units) {
			if (Array.IndexOf(unitsInTrigger, u) != -1) {
				return true;
			}
		}
		return false;
	}
    
    public bool Check(IgCoord crd) {
        // A non-empty zone takes precedence; otherwise only the exact cell found in Awake matches.
        return (zone && !zone.isEmpty) ? zone.Check(crd) : crd == coord;
    }
    
    public void OnGameEvent(IgGameEvent ev) {
        if (ev is IgGameEvent.UnitInCell) {
            ProcessUnit(((IgGameEvent.UnitInCell)ev).unit);
        } else if (ev is IgGameEvent.Death) {
            ProcessUnit(((IgGameEvent.Death)ev).victim);
        } else if (ev is IgGameEvent.Spawn) {
            ProcessUnit(((IgGameEvent.Spawn)ev).unit);
        }
    }
    
    protected virtual void OnActivate() {}
    protected virtual void OnDeactivate() {}
    protected virtual void OnEnter(IgUnit unit) {}
    protected virtual void OnExit(IgUnit unit) {}
    
    private void ProcessUnit(IgUnit unit) {
        if (!_active) return;
        // Filters by the unit's originalSide.
        if (side != Side.Any && unit.originalSide != (IgUnit.Side)side) return;

        // Dead units fall into the exit branch, so a death removes a unit even if it still stands
        // in the area.
        if (unit.alive && Check(unit.coord)) {
            if (Array.IndexOf(unitsInTrigger, unit) == -1) {
                // Recorded before the append so listeners can compare stateBefore with state, e.g.
                // false then true on the first entry.
                stateBefore = state;
                IgUtils.ArrayAppend(ref unitsInTrigger, unit);
                _counter++;
                OnEnter(unit);
                if (onEnter != null)
                    onEnter(unit);
				// The enter flag marks entry; exit events leave it at its default.
				IgGameEvent.Fire(new IgGameEvent.Trigger {enter = true, unit = unit, trigger = this});
                if (autoDeactivate == AutoDeactivate.OnEnter) {
                    // Deactivation comes after all notifications, so the entering unit is still
                    // reported everywhere.
                    Deactivate();
                }
            }
        } else {
            if (Array.IndexOf(unitsInTrigger, unit) != -1) {
                stateBefore = state;
                IgUtils.ArrayRemove(ref unitsInTrigger, unit);
                OnExit(unit);
                if (onExit != null)
                    onExit(unit);
				IgGameEvent.Fire(new IgGameEvent.Trigger {unit = unit, trigger = this});
                if (autoDeactivate == AutoDeactivate.OnExit) {
                    Deactivate();
                }
            }
        }
    }
    
    protected virtual void Awake() {
        IgGameEvent.AddHandler(OnGameEvent);
        // Needs IgGrid.i to exist when this Awake runs.
        coord = IgGrid.i.RemapToCoord(transform.position);
        if (zone == null) {
            // Falls back to an IgZone on the same object when none was assigned.
            zone = GetComponent<IgZone>();
        }
    }
    
    private void OnDestroy() {
        // Unregistering stops a destroyed trigger from still receiving game events.
        IgGameEvent.RmHandler(OnGameEvent);
    }
    
    void Start() {
        if (_active) {
            CheckOnActivate();
        }
    }
    
    void CheckOnActivate() {
        foreach (IgUnit u in IgUnit.units) {
            ProcessUnit(u);
        }
    }

}
