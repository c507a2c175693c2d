/*
 * Drives a grid door through closed, opening and open states, keeping its grid fences, animation
 * and game events in step. Awake resolves the animation, the zone and the default clip names, and
 * Start collects the fences that touch the zone and subscribes to game events. Opening moves from
 * CLOSED to OPENS, and Update finishes it to OPEN once the open clip stops, while closing is
 * immediate. Fences block movement in every state except OPEN, and each finished transition fires
 * a Door game event. The remaining methods work out which side of the door a cell lies on and
 * register directional door fences with the grid for trigger cells.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

[AddComponentMenu("IG/Door")]
[SaveGameSerialize]
public class IgDoor : MonoBehaviour
{
	/// <summary>
	/// OPENS lasts while the open clip plays, and the fences stay closed until Update moves the
	/// state to OPEN.
	/// </summary>
	private enum State
	{
		CLOSED		= 0,
		OPENS		= 1,
		OPEN		= 2,
	}

	[DoNotSerialize]
	[HideInInspector]
	public string openAnimation;

	[DoNotSerialize]
	[HideInInspector]
	public string closeAnimation;

	[SerializeField]
	[Serialize]
	private bool locked;

	[SerializeField]
	[DoNotSerialize]
	private bool openOnStart = false;

	[SerializeField]
	[DoNotSerialize]
	private bool notAutoUpdateFences = false;

	[SerializeField]
	[DoNotSerialize]
	private bool autoClose = false;

	[SerializeField]
	[DoNotSerialize]
	private bool addWaiting = false;

	[SerializeField]
	[DoNotSerialize]
	private bool gamePause;

	[SerializeField]
	[DoNotSerialize]
	private bool fencesBySurface = false;

	/// <summary>
	/// Only state and locked are saved, and OnDeserialized rebuilds the fences and the animation
	/// pose from them.
	/// </summary>
	[Serialize]
	private State state = State.CLOSED;

	[DoNotSerialize]
	public IgZone zone;

	[DoNotSerialize]
	private Animation anim;

	/// <summary>
	/// Null until FindFences runs in Start or OnDeserialized, and the direction helpers return
	/// early while it is null.
	/// </summary>
	[HideInInspector]
	[DoNotSerialize]
	private int[] fenceIndices = null;

	public  bool isOpen			{ get { return state == State.OPEN;  } }
	public  bool isClosed		{ get { return state == State.CLOSED;  } }
	public  bool isLocked		{ get { return locked; } }

	public  bool IsAnimationing	{ get { return anim != null && anim.isPlaying;  } }


	private void Awake()
	{
		this.SinglePerObject();

		anim = animation;
		if (null == anim)
		{
			anim = GetComponentInChildren<Animation>();
		}

		if (null == zone)
		{
			zone = GetComponentInChildren<IgZone>();
		}

		// An empty clip name defaults to the first clip whose name contains "open" or "close",
		// ignoring case.
		if (string.IsNullOrEmpty(openAnimation) && anim)
		{
			string[] animations = OpenAnimations();
			if (animations.Length > 0)
			{
				openAnimation = animations[0];
			}
		}

		if (string.IsNullOrEmpty(closeAnimation) && anim)
		{
			string[] animations = CloseAnimations();
			if (animations.Length > 0)
			{
				closeAnimation = animations[0];
			}
		}
	}

	private void Start()
	{
		FindFences();

		IgGameEvent.AddHandler(OnDispatchGameEvent);

		// Opening on start skips the OPENS phase: the clip jumps to its end and the fences open at
		// once, with no Door event fired.
		if (openOnStart)
		{
			state = State.OPEN;
			PlayAnimation(true);
			UpdateFences();
		}
	}

	private void OnDestroy()
	{
		IgGameEvent.RmHandler(OnDispatchGameEvent);
	}

	private void OnDispatchGameEvent(IgGameEvent e)
	{
		IgGameEvent.Dispatch(this, e);
	}

	/// <summary>
	/// A unit entering the zone opens an unlocked closed door. With autoClose, a door that is not
	/// closed is shut once no unit stands on any zone cell.
	/// </summary>
	public void OnGameEvent(IgGameEvent.UnitInCell ev)
	{
		if (!locked && isClosed && zone != null && zone.Check(ev.unit.coord))
		{
			Open();
		}

		if (autoClose && !isClosed && zone != null)
		{
			IgCoord[] cells = zone.cells;
			bool isUnitInZone = false;

			foreach (IgCoord cell in cells)
			{
				if (IgGame.instance.FindUnitInCell(cell) != null)
				{
					isUnitInZone = true;
					break;
				}
			}

			if (!isUnitInZone)
			{
				Close();
			}
		}
	}

	private void FindFences()
	{
		// Starting from an empty array means a door without a zone has no fences, so the loops
		// over fenceIndices do nothing.
		fenceIndices = new int[0];
		if (null == zone)
		{
			return;
		}

		IgGrid grid = IgGrid.instance;
		for (int i = 0; i < grid.fenceCount; ++i)
		{
			if (CheckFence(grid.GetFence(i)))
			{
				IgUtils.ArrayAppendUnique(ref fenceIndices, i);
			}
		}
	}

	/// <summary>
	/// A fence belongs to the door when either of its two cells lies in the zone, and with
	/// fencesBySurface only fences with the Door surface count.
	/// </summary>
	private bool CheckFence(IgGrid.Fence fence)
	{
		if (fencesBySurface && (fence.surface != IgGrid.Fence.Surface.Door))
		{
			return false;
		}

		if (zone.Check(new IgCoord(fence.cellCoord1)) || zone.Check(new IgCoord(fence.cellCoord2)))
		{
			return true;
		}

		return false;
	}

	public void Lock()
	{
		locked = true;
	}

	public void Unlock()
	{
		locked = false;
	}

	public void Open()
	{
		Open(false);
	}

	/// <summary>
	/// Does nothing when the door is locked or not closed, so an opening already in progress is not
	/// restarted. Immediate opening reaches OPEN, opens the fences and fires the event now, while
	/// otherwise Update does this after the clip ends.
	/// </summary>
	public void Open(bool immediately)
	{
		if (!locked && state == State.CLOSED)
		{
			if (immediately)
			{
				state = State.OPEN;
				UpdateFences();

				IgGameEvent.Fire(new IgGameEvent.Door { door  = this });
			}
			else
			{
				state = State.OPENS;
			}

			PlayAnimation(immediately);
		}
	}

	public void Close()
	{
		Close(false);
	}

	/// <summary>
	/// Unlike Open, closing has no intermediate state: the fences block again and the event fires
	/// before the clip has finished. It also works from OPENS.
	/// </summary>
	public void Close(bool immediately)
	{
		if (!locked && state != State.CLOSED)
		{
			state = State.CLOSED;
			PlayAnimation(immediately);
			UpdateFences();

			IgGameEvent.Fire(new IgGameEvent.Door { door  = this });
		}
	}

	private void UpdateFences()
	{
		if (notAutoUpdateFences)
		{
			return;
		}

		// Fences block in both CLOSED and OPENS, and notAutoUpdateFences leaves them to callers of
		// SetFencesState.
		bool closeFence = state != State.OPEN;
		SetFencesState(closeFence);
	}

	/// <summary>
	/// A closeFence value of true enables each door fence in the grid, and then the game is told
	/// that the fences changed.
	/// </summary>
	public void SetFencesState(bool closeFence)
	{
		IgGrid grid = IgGrid.instance;
		foreach (int fenceIndex in fenceIndices)
		{
			grid.EnableFence(fenceIndex, closeFence);
		}

		IgGame.i.OnUpdateFences();
	}

	private void PlayAnimation(bool immediately)
	{
		// CLOSED picks the close clip, and OPENS or OPEN picks the open clip.
		string animationName = (state == State.CLOSED) ? closeAnimation : openAnimation;
		if (!string.IsNullOrEmpty(animationName) && anim != null && anim[animationName] != null)
		{
			anim.Play(animationName);

			// An immediate play jumps to the clip's last frame. Otherwise the clip length sets how
			// long the game waits and, with gamePause, how long input and the other systems stay
			// suspended.
			if (immediately)
			{
				IgUtils.SetEndOfAnimation(gameObject, animationName);
			}
			else
			{
				if (addWaiting)
				{
					IgGame.instance.StartWaitingCoroutine(anim[animationName].length);
				}
				if (gamePause)
				{
					RadicalRoutine.Create(GamePause(anim[animationName].length)).Run();
				}
			}
		}
	}

	/// <summary>
	/// Registers this door with the mission pause, input, switch, turbo and save locks for t
	/// seconds, then releases each one in the same order.
	/// </summary>
	private IEnumerator GamePause(float t)
	{
		IgGame.i.pauseByMission += this;
		IgInput.instance.Disable(this);
		IgSwitch.disableSwitches += this;
		IgCombat.instance.disableTurboMode += this;
		IgGame.i.lockSaveMission += this;
		yield return new WaitForSeconds(t);
		IgGame.i.pauseByMission -= this;
		IgInput.instance.Enable(this);
		IgSwitch.disableSwitches -= this;
		IgCombat.instance.disableTurboMode -= this;
		IgGame.i.lockSaveMission -= this;
	}

	/// <summary>
	/// After loading, the fences are found again and the saved state is compared with openOnStart.
	/// Only when they differ are the state, end pose and fences reapplied, with OPENS restored as
	/// OPEN.
	/// </summary>
	private void OnDeserialized()
	{
		FindFences();

		bool open = state != State.CLOSED;
		if (openOnStart != open)
		{
			state = open ? State.OPEN : State.CLOSED;
			PlayAnimation(true);
			UpdateFences();
		}
	}

	public string[] OpenAnimations()
	{
		return FindAnimations("open");
	}

	public string[] CloseAnimations()
	{
		return FindAnimations("close");
	}

	/// <summary>
	/// Collects the names of all clips containing ids, ignoring case, in a buffer sized to the clip
	/// count and then trimmed to the matches. Without an Animation it returns an empty array.
	/// </summary>
	private string[] FindAnimations(string ids)
	{
		if (anim)
		{
			string[] v = new string[anim.GetClipCount()];
			int index = 0;

			foreach (AnimationState state in anim)
			{
				if (state.name.IndexOf(ids, StringComparison.InvariantCultureIgnoreCase) != -1)
				{
					v[index++] = state.name;
				}
			}

			Array.Resize(ref v, index);
			return v;
		}

		return new string[0];
	}

	public void UpdateNow()
	{
		Update();
	}

	// Update is called once per frame
	private void Update()
	{
		// Completes an opening once the open clip has stopped, or at once when there is no
		// Animation.
		if (state == State.OPENS)
		{
			if ((anim == null) || !anim.IsPlaying(openAnimation))
			{
				state = State.OPEN;
				UpdateFences();

				IgGameEvent.Fire(new IgGameEvent.Door { door  = this });
			}
		}
	}

	/// <summary>
	/// For each door fence with side-adjacent cells, takes the cell nearer to coord and the
	/// direction from it to the farther cell. The fence with the smallest near distance wins, and
	/// ties keep the first one found. For example, distances 2 and 3 give sideDiff = cell2 − cell1
	/// and curDist 2. Returns false, with side East, when no fence qualifies.
	/// </summary>
	public bool GetOppositeDoorSide(IgCoord coord, out IgSide side)
	{
		side = IgSide.East;
		if (null == fenceIndices)
		{
			return false;
		}

		IgGrid grid = IgGrid.instance;

		int  minDist = Int32.MaxValue;
		foreach (int index in fenceIndices)
		{
			IgGrid.Fence fence = grid.GetFence(index);
			IgCoord cell1 = new IgCoord(fence.cellCoord1);
			IgCoord cell2 = new IgCoord(fence.cellCoord2);

			int dist1 = cell1.ManhattanDistance(coord);
			int dist2 = cell2.ManhattanDistance(coord);
			IgCoord sideDiff = (dist1 < dist2) ? (cell2 - cell1) : (cell1 - cell2);
			if (!IgSideDesc.IsSideDirection(sideDiff))
			{
				continue;
			}

			int curDist = Mathf.Min(dist1, dist2);
			if (curDist >= minDist)
			{
				continue;
			}

			minDist = curDist;
			side = IgSideDesc.GetSideDirection(sideDiff);
		}

		return minDist < Int32.MaxValue;
	}

	/// <summary>
	/// Fences whose cells share a column give North, and ones whose cells share a row give West.
	/// Diagonal cells, a mix of both kinds, or no fences at all give -1.
	/// </summary>
	private int FindDoorDirection()
	{
		if (null == fenceIndices)
		{
			return -1;
		}

		IgGrid grid = IgGrid.instance;

		bool haveColDelta = false;
		bool haveRowDelta = false;
		foreach (int index in fenceIndices)
		{
			IgGrid.Fence fence = grid.GetFence(index);
			IgCoord cell1 = new IgCoord(fence.cellCoord1);
			IgCoord cell2 = new IgCoord(fence.cellCoord2);
			IgCoord delta = cell1 - cell2;
			if (0 == delta.col)
			{
				haveRowDelta = true;
			}
			else if (0 == delta.row)
			{
				haveColDelta = true;
			}
			else
			{
				// Diagonal door is not supported
				return -1;
			}
		}

		// More tha one type of door fence or no at all are not supported
		if (haveRowDelta == haveColDelta)
		{
			return -1;
		}

		return haveRowDelta ? (int)IgSide.North : (int)IgSide.West;
	}

	/// <summary>
	/// Finds the span of fence cell coordinates along the door's axis, then classifies every
	/// trigger cell as at or below the minimum (South or West) or at or above the maximum (North or
	/// East). For example, fences between rows 3 and 4 with trigger cells in row 2 give South. A
	/// cell inside the span, or triggers on both sides, gives -1.
	/// </summary>
	private int GetTriggerDirection(IgCoord[] triggerCells, IgSide doorDirection)
	{
		if (null == fenceIndices)
		{
			return -1;
		}

		IgGrid grid = IgGrid.instance;

		int minCoord = Int32.MaxValue;
		int maxCoord = Int32.MinValue;
		foreach (int index in fenceIndices)
		{
			IgGrid.Fence fence = grid.GetFence(index);
			IgCoord cell1 = new IgCoord(fence.cellCoord1);
			IgCoord cell2 = new IgCoord(fence.cellCoord2);

			int coord1;
			int coord2;
			if (IgSide.North == doorDirection)
			{
				coord1 = cell1.row;
				coord2 = cell2.row;
			}
			else
			{
				coord1 = cell1.col;
				coord2 = cell2.col;
			}

			if (coord1 > coord2)
			{
				IgUtils.Swap(ref coord1, ref coord2);
			}

			IgMath.UpdateMin(ref minCoord, coord1);
			IgMath.UpdateMax(ref maxCoord, coord2);
		}

		bool northOrEast = false;
		bool southOrWest = false;

		foreach (IgCoord cell in triggerCells)
		{
			int coord;
			if (IgSide.North == doorDirection)
			{
				coord = cell.row;
			}
			else
			{
				coord = cell.col;
			}

			if (coord <= minCoord)
			{
				southOrWest = true;
			}
			else if (coord >= maxCoord)
			{
				northOrEast = true;
			}
			else
			{
				// Door doesn't fall into one of categorires
				return -1;
			}
		}

		// More than one type of door or none at all are not supported
		if (southOrWest == northOrEast)
		{
			return -1;
		}

		if (IgSide.North == doorDirection)
		{
			return southOrWest ? (int)IgSide.South : (int)IgSide.North;
		}

		return southOrWest ? (int)IgSide.West : (int)IgSide.East;
	}

	/// <summary>
	/// Does nothing for empty triggers or for a door without a single axis. An unclassifiable
	/// trigger side arrives as -1 and adds fences in both directions.
	/// </summary>
	public void AddFencesToGrid(IgCoord[] triggerCells)
	{
		if (null == triggerCells || 0 == triggerCells.Length)
		{
			return;
		}

		if (null == fenceIndices)
		{
			return;
		}

		int doorDirection = FindDoorDirection();
		if (doorDirection == -1)
		{
			return;
		}

		int triggerDirection = GetTriggerDirection(triggerCells, (IgSide)doorDirection);

		AddFencesToGrid(triggerCells, triggerDirection);
	}

	public void AddFencesToGrid(IgCoord[] triggerCells, int triggerSide)
	{
		if (null == fenceIndices)
		{
			return;
		}

		IgGrid grid = IgGrid.instance;

		foreach (int index in fenceIndices)
		{
			IgGrid.Fence fence = grid.GetFence(index);
			IgCoord coord1 = new IgCoord(fence.cellCoord1);
			IgCoord coord2 = new IgCoord(fence.cellCoord2);
			IgCoord diff = coord2 - coord1;

			IgSide side = IgSideDesc.GetSideDirection(diff);

			// A negative side adds each fence in both directions.
			if (triggerSide < 0)
			{
				grid.AddDoorFence(coord1, coord2, triggerCells);
				grid.AddDoorFence(coord2, coord1, triggerCells);
			}
			else
			{
				// Swapping ensures the single added fence never runs from coord1 toward the
				// trigger side.
				if ((int)side == triggerSide)
				{
					IgUtils.Swap(ref coord1, ref coord2);
				}

				grid.AddDoorFence(coord1, coord2, triggerCells);
			}

		}
	}
}
