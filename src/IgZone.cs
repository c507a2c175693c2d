/*
 * Marks a set of grid cells relative to its own transform, so the zone follows its object as it
 * moves and turns in quarter steps. Cells are stored as packed offsets from the object's grid
 * coord in the unrotated frame. Reading cells maps each offset through the current rotation and
 * origin, and the result is cached until position, rotation or the offset list changes. Add and
 * Remove apply the inverse mapping to store offsets. The remaining helpers compare zones with each
 * other and with units, using the translated cells.
 */
using System;
using UnityEngine;
using System.Collections;


[AddComponentMenu("IG/Zone")]
[SaveGameSerialize]
public class IgZone : MonoBehaviour {
	[DoNotSerialize]
	public Color defaultColor = new Color(1.0f, 0.0f, 0.0f, 1.0f);
	[DoNotSerialize]
	public Color editColor = new Color(0.0f, 0.0f, 0.0f, 1.0f);
	[DoNotSerialize]
	public Color currentColor;
	
	[HideInInspector]
	[Serialize]
	[SerializeField]
	int[] cellsOffset = new int[0];
	
	#region Cells info
	private enum Rotation { R0 = 0, R90, R180, R270 };
	
	/// <summary>
	/// The coord and rotation the cache was last built for; a mismatch with the current values
	/// triggers a rebuild.
	/// </summary>
	[DoNotSerialize]
	IgCoord cachedCoord = IgCoord.invalid;
	[DoNotSerialize]
	Rotation cachedRotation;
	[DoNotSerialize]
	IgCoord[] cachedCells = null;
	
	/// <summary>
	/// Gets the cells.
	/// </summary>
	/// <value>The cells.</value>
	public virtual IgCoord[] cells
	{
		get
		{
			UpdateCached();
			return cachedCells;
		}
	}
	
	/// <summary>
	/// Gets the coord.
	/// </summary>
	/// <value>The coord.</value>
	public IgCoord coord
	{
		get {
			// Without an IgGrid the origin is (0,0), so the stored offsets are returned as
			// absolute cells.
			return IgGrid.isInstantiated?IgGrid.i.RemapToCoord(transform.position):new IgCoord (0, 0);
		}
	}

	/// <summary>
	/// Keeps cell order and drops cells that have no graph node (index -1), then trims the array to
	/// the number found.
	/// </summary>
	public int[] GraphNodes(IgGraph gr) {
		IgCoord[] cc = cells;

		int[] ret = new int[cc.Length];
		int count = 0;

		for (int i = 0; i < cc.Length; i++) {
			int nid = gr.FindNodeIndexAt (cc [i]);
			if (nid != -1) {
				ret [count++] = nid;
			}
		}

		Array.Resize (ref ret, count);
		return ret;
	}
	
	/// <summary>
	/// Gets the cell ids.
	/// </summary>
	/// <value>The cell ids.</value>
	public int[] CellIds
	{
		get {
			IgCoord[] cc = cells;
			
			int[] ret = new int[cc.Length];
			for (int i = 0; i<ret.Length; i++) {
				ret[i] = cc[i].id;
			}
			
			return ret;
		}
	}
	
	public bool isEmpty
	{
		get {
			// Tests the stored offsets directly, without rebuilding the cache.
			return cellsOffset.Length == 0;
		}		
	}
	
	/// <summary>
	/// Check the coordinate.
	/// </summary>
	/// <returns>
	/// <c>true</c>, if check was positive, <c>false</c> otherwise.
	/// </returns>
	/// <param name="cell">Checked coordinate.</param>
	public bool Check(IgCoord cell) {
		UpdateCached();
		return Array.IndexOf(cachedCells, cell) != -1;
	}

	/// <summary>
	/// Add the specified cell.
	/// </summary>
	/// <param name="cell">Added coordinate.</param>
	public void Add(IgCoord cell) {
		// Converts the absolute cell to an offset in the current frame; ArrayAppendUnique keeps
		// duplicates out, and clearing cachedCells forces a rebuild.
		IgUtils.ArrayAppendUnique<int> (ref cellsOffset, InvTranslateOffset (cell, coord, rotation));
		cachedCells = null;
	}

	/// <summary>
	/// Remove the specified cell.
	/// </summary>
	/// <param name="cell">Removed coordinate.</param>
	public void Remove(IgCoord cell) {
		IgUtils.ArrayRemove<int> (ref cellsOffset, InvTranslateOffset (cell, coord, rotation));
		cachedCells = null;
	}
	
	/// <summary>
	/// Clear this cell list.
	/// </summary>
	public void Clear() {
		cellsOffset = new int[0];
		cachedCells = null;
	}
	
	private void UpdateCached() {
		// Rebuilds when the grid coord changes, the rotation bucket changes, or an edit cleared
		// the cache.
		if (cachedRotation != rotation ||
			cachedCoord != coord ||
			cachedCells == null) {
			cachedRotation = rotation;
			cachedCoord = coord;
			if(cellsOffset == null)
			{
				cellsOffset = new int[0];
			}
			cachedCells = new IgCoord[cellsOffset.Length];
			for (int i = 0; i<cellsOffset.Length; i++) {
				cachedCells[i] = TranslateOffset(cellsOffset[i], cachedCoord, cachedRotation);
			}
		}
	}
	
	Rotation rotation
	{
		get
		{
			float angleY = IgMath.AngleNormalize_360(transform.rotation.eulerAngles.y);
			// Buckets the normalized Y angle: 100 degrees gives R90, 200 gives R180, exactly 45
			// gives R90, and exactly 315 gives R270.
			if (angleY < 45.0f || angleY > 315.0f)
				return Rotation.R0;
			else if (angleY < 135.0f)
				return Rotation.R90;
			else if (angleY < 225.0f)
				return Rotation.R180;
			else
				return Rotation.R270;
		}
	}

	/// <summary>
	/// Example: offset (1,0) at origin (5,5) with R90 gives (5-0, 5+1) = (5,6).
	/// </summary>
	IgCoord TranslateOffset(int offset, IgCoord o, Rotation r) {
		int row, col;
		IgCoord.Unpack (offset, out row, out col);
		
		switch (r) {
		case Rotation.R90:
			return new IgCoord (o.row-col, o.col+row);
		case Rotation.R180:
			return new IgCoord (o.row-row, o.col-col);
		case Rotation.R270:
			return new IgCoord (o.row+col, o.col-row);
		default:
			return new IgCoord (o.row+row, o.col+col);
		}
	}
	
	/// <summary>
	/// Inverse of TranslateOffset: cell (5,6) at origin (5,5) with R90 gives row 0, col 1, stored
	/// as offset (1,0).
	/// </summary>
	int InvTranslateOffset(IgCoord crd, IgCoord o, Rotation r) {
		int row = crd.row - o.row;
		int col = crd.col - o.col;
		
		switch (r) {
		// invert R90
		case Rotation.R90:
			return (new IgCoord (col, -row)).id;
		// invert R180
		case Rotation.R180:
			return (new IgCoord (-row, -col)).id;
		// invert R270
		case Rotation.R270:
			return (new IgCoord (-col, row)).id;

		// R0
		default:
			return (new IgCoord (row, col)).id;
		}
	}

	#endregion

	//------------------------------------------------------------------------------------------------------

	public IgCoord NearestToCenterCell() {
		IgCoord[] cc = cells;
		if (cc == null || cc.Length == 0)
			return IgCoord.invalid;
		int sum_x = 0, sum_y = 0;
		foreach (IgCoord cell in cc) {
			sum_x += cell.row;
			sum_y += cell.col;
		}
		// The center is built as (mean col, mean row) and compared with each cell's AsVector2; on
		// ties the earlier cell is kept.
		Vector2 center = new Vector2 ((float)sum_y, (float)sum_x) / (float)cc.Length;
		IgCoord nearest = cc [0];
		float minDist = (nearest.AsVector2 () - center).sqrMagnitude;
		for (int i = 1; i < cc.Length; i++) {
			IgCoord t = cc [i];
			float dist = (t.AsVector2 () - center).sqrMagnitude;
			if (dist < minDist) {
				minDist = dist;
				nearest = t;
			}
		}
		return nearest;
	}

	/// <summary>
	/// Returns IgCoord.invalid for a zone without cells; on ties the first cell found is kept.
	/// </summary>
	public IgCoord NearestManhattan(IgCoord coord) {
		IgCoord nearest = IgCoord.invalid;
		int minDist = int.MaxValue;
		foreach (IgCoord cell in cells) {
			int dist = IgCoord.ManhattanDistance (coord, cell);
			if (dist < minDist) {
				minDist = dist;
				nearest = cell;
			}
		}
		return nearest;
	}

	public static IgCoord[] Intersection(IgZone z1, IgZone z2) {
		return Intersection (z1, z2, new IgCoord (0));
	}

	public static IgCoord[] Intersection(IgZone z1, IgZone z2, IgCoord source) {
		IgCoord[] arr1 = z1.cells;
		IgCoord[] arr2 = z2.cells;

		IgCoord[] result = new IgCoord[0];
		for (int i = 0; i < arr1.Length; i++) {
			// Keeps z1's unshifted cell when that cell plus source lies in z2; a zero source gives
			// the plain overlap.
			if (IgUtils.ArrayContains (arr2, arr1[i] + source)) {
				IgUtils.ArrayAppend (ref result, arr1[i]);
			}
		}
		return result;
	}

	//------------------------------------------------------------------------
	/// <summary>
	/// Check intersection with the specified z1 and z2 and return true if both are intersection each other
	/// </summary>
	/// <param name="z1">Z1.</param>
	/// <param name="z2">Z2.</param>
	/// <param name="source">Source.</param>
	public static bool CheckIntersection(IgZone z1, IgZone z2, IgCoord source) {
		IgCoord[] arr1 = z1.cells;
		IgCoord[] arr2 = z2.cells;
		
		if (arr1 == null || arr2 == null || arr1.Length == 0 || arr2.Length == 0) {
			return false;
		}
		
		bool reverse = false;
		// Puts the longer array first and flips the shift from subtraction to addition to match
		// the swapped roles.
		if (arr1.Length < arr2.Length) {
			IgCoord[] temp = arr2;
			arr2 = arr1;
			arr1 = temp;
			reverse = true;
		}
		
		ActionR<IgCoord, IgCoord> shiftFunc = null;
		if (reverse) {
			shiftFunc = co => co + source;
		} else {
			shiftFunc = co => co - source;
		}
		
		return IgUtils.ArrayIntersection<IgCoord>(arr1, arr2, IgCoord.Comparer, shiftFunc);
	}

	public static int FindNearests(IgZone z1, IgZone z2, out IgCoord c1, out IgCoord c2) {
		IgCoord[] arr1 = z1.cells;
		IgCoord[] arr2 = z2.cells;

		// Both zones must have at least one cell; the loops stop as soon as a distance of 0 is
		// found.
		c1 = arr1[0];
		c2 = arr2[0];
		int d = c1.ManhattanDistance (c2);
		for (int i = 0; i < arr1.Length && d > 0; i++) {
			for (int j = 0; j < arr2.Length && d > 0; j++) {
				int dd = arr2 [j].ManhattanDistance(arr1 [i]);
				if (dd < d) {
					d = dd;
					c1 = arr1 [i];
					c2 = arr2 [j];
				}
			}
		}
		return d;
	}

	public static int FindNearests(IgZone z1, IgZone z2, out IgCoord[] c1, out IgCoord[] c2) {
		IgCoord[] arr1 = z1.cells;
		IgCoord[] arr2 = z2.cells;

		c1 = null;
		c2 = null;
		int d = arr1[0].ManhattanDistance(arr2[0]);
		for (int i = 0; i < arr1.Length; i++) {
			for (int j = 0; j < arr2.Length; j++) {
				int dd = arr2[j].ManhattanDistance(arr1[i]);
				if (dd < d) {
					d = dd;
					c1 = null;
					c2 = null;
				}
				// Collects every cell on each side that takes part in a minimum-distance pair;
				// ArrayAppendUnique makes c1 and c2 sets, not index-aligned pairs.
				if (dd == d) {
					IgUtils.ArrayAppendUnique (ref c1, arr1[i]);
					IgUtils.ArrayAppendUnique (ref c2, arr2[j]);
				}
			}
		}
		return d;
	}

	public bool CheckUnitsNear() {
		IgUnit[] units = IgUnit.units;
		if (units == null || units.Length == 0)
			return false;
		IgCoord[] arr = cells;
		if (arr == null || arr.Length == 0)
			return false;
		for (int i = 0; i < arr.Length; i++) {
			IgCoord[] neigbs = arr [i].GetNeigboursCross ();
			foreach (IgUnit unit in units) {
				if (unit.dead)
					continue;
				// Returns true as soon as any living unit stands on a cross neighbour of any zone
				// cell.
				if (Array.FindIndex (neigbs, obj => obj == unit.coord) != -1)
					return true;
			}
		}
		return false;
	}

	public IgUnit[] FindUnitsInZone(IgUnit.Side side, bool original) {
		IgUnit[] units = IgUnit.units;
		// && binds tighter than ||, so original selects originalSide and otherwise the current
		// side; only non-null, alive units inside the zone are returned.
		return Array.FindAll (units, obj => obj != null 
		                   	    && obj.alive 
		                   	    && (original && obj.originalSide == side || !original && obj.side == side) && Check (obj.coord));
	}
}
