using System;
using UnityEngine;

/// <summary>
/// A cell of the battlefield grid. row follows world z (North is +row), col follows world x (East
/// is +col). The id packs both into one int, 16 signed bits each, so offsets with negative rows or
/// columns (zone shapes) pack and unpack too.
/// </summary>
[Serializable]
public struct IgCoord : IEquatable<IgCoord>
{
	public int row;
	public int col;

	/// <summary>
	/// The coordinate that stands for "no cell"; it lies outside every grid.
	/// </summary>
	public static readonly IgCoord invalid = new IgCoord(short.MinValue, short.MinValue);

	public IgCoord(int row, int col)
	{
		this.row = row;
		this.col = col;
	}

	public IgCoord(int id)
	{
		Unpack(id, out row, out col);
	}

	public int id
	{
		get { return Pack(row, col); }
	}

	public bool isValid
	{
		get { return row != invalid.row || col != invalid.col; }
	}

	#region Packing

	public static int Pack(int row, int col)
	{
		return (row << 16) | (col & 0xFFFF);
	}

	public static void Unpack(int id, out int row, out int col)
	{
		row = id >> 16;
		col = (short)(id & 0xFFFF);
	}

	#endregion

	#region Neighbours

	public IgCoord north { get { return new IgCoord(row + 1, col); } }
	public IgCoord south { get { return new IgCoord(row - 1, col); } }
	public IgCoord east { get { return new IgCoord(row, col + 1); } }
	public IgCoord west { get { return new IgCoord(row, col - 1); } }
	public IgCoord northEast { get { return new IgCoord(row + 1, col + 1); } }
	public IgCoord northWest { get { return new IgCoord(row + 1, col - 1); } }
	public IgCoord southEast { get { return new IgCoord(row - 1, col + 1); } }
	public IgCoord southWest { get { return new IgCoord(row - 1, col - 1); } }

	public IgCoord NeighbourCoord(IgSide side)
	{
		IgSideDesc desc = IgSideDesc.Get(side);
		return new IgCoord(row + desc.indexOffsetRow, col + desc.indexOffsetCol);
	}

	/// <summary>
	/// The four side neighbours in IgSide order: North, East, South, West.
	/// </summary>
	public IgCoord[] GetNeigboursCross()
	{
		return new IgCoord[] { north, east, south, west };
	}

	#endregion

	#region Distances

	public int ManhattanDistance(IgCoord other)
	{
		return Math.Abs(row - other.row) + Math.Abs(col - other.col);
	}

	public static int ManhattanDistance(IgCoord a, IgCoord b)
	{
		return a.ManhattanDistance(b);
	}

	public int IntDistanceSqr(IgCoord other)
	{
		int dr = row - other.row;
		int dc = col - other.col;
		return dr * dr + dc * dc;
	}

	/// <summary>
	/// Range is a circle of radius range cells around this cell, measured between cell centres.
	/// </summary>
	public bool IsCoordInRange(IgCoord other, int range)
	{
		return IntDistanceSqr(other) <= range * range;
	}

	/// <summary>
	/// Yaw in degrees, 0..360, of the direction from this cell to other: 0 is North (+row), 90 is
	/// East (+col).
	/// </summary>
	public float DirectionAngle(IgCoord other)
	{
		float angle = Mathf.Atan2(other.col - col, other.row - row) * Mathf.Rad2Deg;
		if (angle < 0f)
			angle += 360f;
		return angle;
	}

	/// <summary>
	/// x is the column and y the row, as on the ground plane (x, z).
	/// </summary>
	public Vector2 AsVector2()
	{
		return new Vector2(col, row);
	}

	#endregion

	#region Comparison and arithmetic

	/// <summary>
	/// Gives 0 for the same cell.
	/// </summary>
	public static int Comparer(IgCoord a, IgCoord b)
	{
		return a.id.CompareTo(b.id);
	}

	public bool Equals(IgCoord other)
	{
		return row == other.row && col == other.col;
	}

	public override bool Equals(object obj)
	{
		return obj is IgCoord && Equals((IgCoord)obj);
	}

	public override int GetHashCode()
	{
		return id;
	}

	public static bool operator ==(IgCoord a, IgCoord b)
	{
		return a.Equals(b);
	}

	public static bool operator !=(IgCoord a, IgCoord b)
	{
		return !a.Equals(b);
	}

	public static IgCoord operator +(IgCoord a, IgCoord b)
	{
		return new IgCoord(a.row + b.row, a.col + b.col);
	}

	public static IgCoord operator -(IgCoord a, IgCoord b)
	{
		return new IgCoord(a.row - b.row, a.col - b.col);
	}

	#endregion
}
