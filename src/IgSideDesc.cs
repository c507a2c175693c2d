using UnityEngine;

//
// IgSide desc implementation
//
public struct IgSideDesc
{
	#region Static Sides

	public static readonly IgSideDesc North =	new IgSideDesc(IgSide.North);
	public static readonly IgSideDesc East =	new IgSideDesc(IgSide.East);
	public static readonly IgSideDesc South =	new IgSideDesc(IgSide.South);
	public static readonly IgSideDesc West =	new IgSideDesc(IgSide.West);

	/// <summary>
	/// All tables are indexed by (int)IgSide and rely on the order North, East, South, West being 0
	/// to 3.
	/// </summary>
	static readonly IgSideDesc[] sides =		new IgSideDesc[] { North, East, South,  West  };
	static readonly IgSideDesc[] opposites =	new IgSideDesc[] { South, West, North,   East };
	static readonly IgSideDesc[] lefts =		new IgSideDesc[] { West,  North, East,   South };
	static readonly IgSideDesc[] rights =		new IgSideDesc[] { East,  South, West,   North };

	/// <summary>
	/// Each entry is {col, row}; North is +row, which becomes +z in the direction vectors.
	/// </summary>
	static readonly int[,] indexOffsets =		new int[,] { {  0, 1 }, {  1, 0 }, { 0, -1 }, { -1,  0 } };
	static readonly Vector3[] directions =      new Vector3[] { new Vector3(indexOffsets[0, 0], 0, indexOffsets[0, 1]),
																new Vector3(indexOffsets[1, 0], 0, indexOffsets[1, 1]),
																new Vector3(indexOffsets[2, 0], 0, indexOffsets[2, 1]),
																new Vector3(indexOffsets[3, 0], 0, indexOffsets[3, 1]) };

	/// <summary>
	/// One bit per side so sets of sides can be combined; e.g. North | South is 5.
	/// </summary>
	static readonly int[] masks =               new int[] { 1, 2, 4, 8 };

	#endregion Static Sides

	public readonly IgSide side;

	/// <summary>
	/// Gets the description of the side.
	/// </summary>
	/// <param name="side">Side.</param>
	public static IgSideDesc Get(IgSide side)
	{
		return sides[(int)side];
	}

	/// <summary>
	/// Gets the nearest side to the angle.
	/// </summary>
	/// <returns>The nearest side.</returns>
	/// <param name="angle">Angle in degrees.</param>
	public static IgSide NearestToAngle(float angle)
	{
		var dir = IgMath.YawToDirection(angle);

		var side = IgSide.North;
		var maxDot = -1f;

		// The strict comparison keeps the earlier side on a tie, so an exact diagonal goes to the
		// lower index.
		for (int i = 0; i < 4; i++)
		{
			var dot = Vector3.Dot(dir, directions[i]);
			if (dot <= maxDot)
				continue;

			maxDot = dot;
			side = (IgSide)i;
		}

		return side;
	}

	/// <summary>
	/// Determines whether this instance is side direction the specified c.
	/// </summary>
	/// <returns><c>true</c> if this instance is side direction the specified c; otherwise, <c>false</c>.</returns>
	/// <param name="c">C.</param>
	public static bool IsSideDirection(IgCoord c)
	{
		return (c.col == 0 && c.row != 0) || (c.col != 0 && c.row == 0);
	}

	/// <summary>
	/// Gets side from coordinate. Coordinate must be in base (row, col) and refer to one of the sides (not diagonal).
	/// </summary>
	/// <returns>The side direction.</returns>
	/// <param name="c">Coord in base.</param>
	public static IgSide GetSideDirection(IgCoord c)
	{
		// Nonzero col always gives East or West, so a diagonal coordinate never returns North or
		// South.
		if (c.col == 0)
			return (c.row > 0) ? IgSide.North : IgSide.South;
		else
			return (c.col > 0) ? IgSide.East : IgSide.West;
	}

	#region Properties

	/// <summary>
	/// Gets the index offset col to this site according to opposite site index.
	/// </summary>
	/// <value>The index offset col.</value>
	public int indexOffsetCol { get { return indexOffsets[(int)side, 0]; } }

	/// <summary>
	/// Gets the index offset row to this site according to opposite site index.
	/// </summary>
	/// <value>The index offset row.</value>
	public int indexOffsetRow { get { return indexOffsets[(int)side, 1]; } }

	/// <summary>
	/// Gets the direction to the side.
	/// </summary>
	/// <value>The direction.</value>
	public Vector3 direction { get { return directions[(int)side]; } }

	/// <summary>
	/// Gets the direction to the side in 2D space (x, z).
	/// </summary>
	/// <value>The direction2 d.</value>
	public Vector2 direction2D { get { return direction.To2D(); } }

	/// <summary>
	/// Gets the opposite side.
	/// </summary>
	/// <value>The opposite.</value>
	public IgSideDesc opposite { get { return opposites[(int)side]; } }

	/// <summary>
	/// Gets the left side.
	/// </summary>
	/// <value>The left.</value>
	public IgSideDesc left { get { return lefts[(int)side]; } }

	/// <summary>
	/// Gets the right side.
	/// </summary>
	/// <value>The right.</value>
	public IgSideDesc right { get { return rights[(int)side]; } }

	/// <summary>
	/// Gets the bit mask for this side.
	/// </summary>
	/// <value>The bit mask for this side.</value>
	public int mask { get { return masks[(int)side]; } }

	#endregion Properties

	private IgSideDesc(IgSide side)
	{
		this.side = side;
	}
}
