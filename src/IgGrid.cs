using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The battlefield grid of the scene: its cells, the fences between neighbouring cells and the
/// mapping between world positions and cells. Cell (row, col) covers world x from col*cellSize to
/// (col+1)*cellSize and z from row*cellSize to (row+1)*cellSize, so centres lie at half cells.
/// </summary>
[SaveGameSerialize]
public class IgGrid : IgSingletonMonoBehaviour<IgGrid>
{
	/// <summary>
	/// A cell of the grid as the scene sets it up. Units stand on moveable cells; sight and shots
	/// pass through passable ones.
	/// </summary>
	[Serializable]
	public class Cell
	{
		public IgCoord coord;
		public float height;
		public bool moveable = true;
		public bool passable = true;
	}

	/// <summary>
	/// A wall between two side neighbours. An enabled fence blocks movement and sight between its
	/// cells; doors and gates switch their fences off while open.
	/// </summary>
	[Serializable]
	public class Fence
	{
		public enum Surface { None, Metal, Door }

		public int cellCoord1;
		public int cellCoord2;
		public Surface surface;
		public bool enabled = true;
	}

	/// <summary>
	/// One-way block from one cell to its neighbour, added for the turn by mission scripts for
	/// closed doors. triggerCells are the cells that open that door.
	/// </summary>
	class DoorFence
	{
		public int from;
		public int to;
		public IgCoord[] triggerCells;
	}

	[DoNotSerialize] public float cellSize = 1f;
	[DoNotSerialize] public Cell[] cells = new Cell[0];
	[Serialize] public Fence[] fences = new Fence[0];
	[DoNotSerialize] public IgZone blockLootZone;

	[DoNotSerialize] List<DoorFence> doorFences = new List<DoorFence>();

	[DoNotSerialize] Cell[] indexedCells;
	[DoNotSerialize] Dictionary<int, int> cellIndexById;
	[DoNotSerialize] Fence[] indexedFences;
	[DoNotSerialize] Dictionary<long, Fence> fenceByLink;

	#region Cells

	public Cell this[int index]
	{
		get { return cells[index]; }
	}

	public IgCoord RemapToCoord(Vector3 position)
	{
		return new IgCoord(Mathf.FloorToInt(position.z / cellSize), Mathf.FloorToInt(position.x / cellSize));
	}

	public int RemapToCellId(Vector3 position)
	{
		return RemapToCoord(position).id;
	}

	/// <summary>
	/// Index of the cell with that id, or -1 when the grid has no such cell.
	/// </summary>
	public int FindCellIndexById(int id)
	{
		if (indexedCells != cells || cellIndexById == null)
		{
			cellIndexById = new Dictionary<int, int>();
			for (int i = 0; i < cells.Length; ++i)
				cellIndexById[cells[i].coord.id] = i;
			indexedCells = cells;
		}

		int index;
		return cellIndexById.TryGetValue(id, out index) ? index : -1;
	}

	public int FindCellIndexAt(Vector3 position)
	{
		return FindCellIndexById(RemapToCellId(position));
	}

	/// <summary>
	/// Centre of the cell on the ground plane (height 0).
	/// </summary>
	public Vector3 CalcCellCenter(IgCoord coord)
	{
		return new Vector3((coord.col + 0.5f) * cellSize, 0f, (coord.row + 0.5f) * cellSize);
	}

	public Vector3 CalcCellCenterByIndex(int index)
	{
		return CalcCellCenter(cells[index].coord);
	}

	/// <summary>
	/// Centre of the cell raised to the cell's height; cells off the grid get height 0.
	/// </summary>
	public Vector3 CalcCellCenterWithHeight(IgCoord coord)
	{
		Vector3 center = CalcCellCenter(coord);
		int index = FindCellIndexById(coord.id);
		if (index != -1)
			center.y = cells[index].height;
		return center;
	}

	/// <summary>
	/// Moves the point to the centre of its cell, keeping its height.
	/// </summary>
	public void AlignPoint(ref Vector3 point)
	{
		Vector3 center = CalcCellCenter(RemapToCoord(point));
		point.x = center.x;
		point.z = center.z;
	}

	#endregion

	#region Fences

	public int fenceCount
	{
		get { return fences.Length; }
	}

	public Fence GetFence(int index)
	{
		return fences[index];
	}

	public void EnableFence(int index, bool enable)
	{
		fences[index].enabled = enable;
	}

	static long LinkKey(int id1, int id2)
	{
		if (id1 > id2)
		{
			int t = id1;
			id1 = id2;
			id2 = t;
		}
		return ((long)id1 << 32) | (uint)id2;
	}

	/// <summary>
	/// The fence between two cells, whatever its state, or null.
	/// </summary>
	Fence FindFence(IgCoord c1, IgCoord c2)
	{
		if (indexedFences != fences || fenceByLink == null)
		{
			fenceByLink = new Dictionary<long, Fence>();
			foreach (Fence f in fences)
				fenceByLink[LinkKey(f.cellCoord1, f.cellCoord2)] = f;
			indexedFences = fences;
		}

		Fence fence;
		return fenceByLink.TryGetValue(LinkKey(c1.id, c2.id), out fence) ? fence : null;
	}

	/// <summary>
	/// The enabled fence standing between the two cells, or null. Lifted fences (open doors) don't
	/// count.
	/// </summary>
	public Fence FindFenceData(IgCoord c1, IgCoord c2)
	{
		Fence fence = FindFence(c1, c2);
		return fence != null && fence.enabled ? fence : null;
	}

	/// <summary>
	/// True when any fence, enabled or lifted, lies between the two cells.
	/// </summary>
	public bool HasFence(IgCoord c1, IgCoord c2)
	{
		return FindFence(c1, c2) != null;
	}

	public void AddDoorFence(IgCoord from, IgCoord to, IgCoord[] triggerCells)
	{
		doorFences.Add(new DoorFence { from = from.id, to = to.id, triggerCells = triggerCells });
	}

	public void ClearDoorFences()
	{
		doorFences.Clear();
	}

	/// <summary>
	/// A copy of the current door fences, to hand back to RestoreDoorFences.
	/// </summary>
	public object BackupDoorFences()
	{
		return new List<DoorFence>(doorFences);
	}

	public void RestoreDoorFences(object backup)
	{
		List<DoorFence> list = backup as List<DoorFence>;
		doorFences = list != null ? new List<DoorFence>(list) : new List<DoorFence>();
	}

	/// <summary>
	/// Whether a step from one cell to its neighbour crosses an enabled fence, or, with
	/// withDoorFences, a door fence set up in that direction.
	/// </summary>
	public bool IsStepFenced(IgCoord from, IgCoord to, bool withDoorFences)
	{
		if (FindFenceData(from, to) != null)
			return true;
		if (withDoorFences)
		{
			int fromId = from.id;
			int toId = to.id;
			foreach (DoorFence df in doorFences)
			{
				if (df.from == fromId && df.to == toId)
					return true;
			}
		}
		return false;
	}

	#endregion
}
