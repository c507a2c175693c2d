using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A graph over the grid cells: one node per usable cell, linked to its four side neighbours
/// unless a fence stands between them. The movement graph takes moveable cells and also honours
/// door fences and link locks; the visibility graph takes passable cells. Node locks (units,
/// smoke, blocked cells) are asked through a replaceable delegate at search time.
/// </summary>
public class IgGraph
{
	public delegate bool NodeLockDelegate(int id);

	public class Node
	{
		public IgCoord coord;
		public Vector3 position;

		/// <summary>
		/// Linked neighbour nodes in IgSide order (North, East, South, West), -1 where there is no
		/// link.
		/// </summary>
		internal readonly int[] links = new int[] { -1, -1, -1, -1 };

		public int north { get { return links[(int)IgSide.North]; } }
		public int east { get { return links[(int)IgSide.East]; } }
		public int south { get { return links[(int)IgSide.South]; } }
		public int west { get { return links[(int)IgSide.West]; } }

		public int Neighbour(IgSide side)
		{
			return links[(int)side];
		}

		public int[] validNeighbours
		{
			get
			{
				List<int> result = new List<int>(4);
				foreach (int n in links)
				{
					if (n != -1)
						result.Add(n);
				}
				return result.ToArray();
			}
		}
	}

	/// <summary>
	/// Swaps the graph's node lock delegate for the lifetime of a using block and puts the earlier
	/// one back on Dispose.
	/// </summary>
	public class ReplaceNodeLockDelegate : IDisposable
	{
		IgGraph graph;
		readonly NodeLockDelegate previous;

		public ReplaceNodeLockDelegate(IgGraph graph, NodeLockDelegate nodeLock)
		{
			this.graph = graph;
			previous = graph.GetNodeLockDelegate();
			graph.SetNodeLockDelegate(nodeLock);
		}

		public void Dispose()
		{
			if (graph == null)
				return;
			graph.SetNodeLockDelegate(previous);
			graph = null;
		}
	}

	Node[] nodes = new Node[0];
	readonly Dictionary<int, int> nodeByCellId = new Dictionary<int, int>();
	IgGrid grid;
	bool movement;

	NodeLockDelegate nodeLock = NoLock;
	NodeLockDelegate nodeLinkLock = NoLock;

	static bool NoLock(int id)
	{
		return false;
	}

	#region Building

	public void BuildMovementGraph(IgGrid grid)
	{
		Build(grid, true);
	}

	public void BuildVisibilityGraph(IgGrid grid)
	{
		Build(grid, false);
	}

	/// <summary>
	/// Relinks the nodes after fences, door fences or link locks changed.
	/// </summary>
	public void UpdateMovementGraph(IgGrid grid)
	{
		this.grid = grid;
		Link();
	}

	public void UpdateVisibilityGraph(IgGrid grid)
	{
		this.grid = grid;
		Link();
	}

	void Build(IgGrid grid, bool movement)
	{
		this.grid = grid;
		this.movement = movement;

		List<Node> list = new List<Node>();
		nodeByCellId.Clear();
		foreach (IgGrid.Cell cell in grid.cells)
		{
			if (movement ? !cell.moveable : !cell.passable)
				continue;
			if (nodeByCellId.ContainsKey(cell.coord.id))
				continue;

			Node node = new Node();
			node.coord = cell.coord;
			node.position = grid.CalcCellCenter(cell.coord);
			node.position.y = cell.height;
			nodeByCellId[cell.coord.id] = list.Count;
			list.Add(node);
		}
		nodes = list.ToArray();

		Link();
	}

	/// <summary>
	/// A side step is linked when the neighbour has a node and no enabled fence stands between.
	/// The movement graph also drops steps against a door fence, and steps across any fence, even
	/// a lifted one, from or to a node that the link lock delegate reports.
	/// </summary>
	void Link()
	{
		for (int i = 0; i < nodes.Length; ++i)
		{
			Node node = nodes[i];
			for (int s = 0; s < 4; ++s)
			{
				IgCoord ncoord = node.coord.NeighbourCoord((IgSide)s);
				int n = FindNodeIndexAt(ncoord);
				if (n != -1 && grid != null)
				{
					if (grid.IsStepFenced(node.coord, ncoord, movement))
						n = -1;
					else if (movement && (nodeLinkLock(i) || nodeLinkLock(n)) && grid.HasFence(node.coord, ncoord))
						n = -1;
				}
				node.links[s] = n;
			}
		}
	}

	#endregion

	#region Nodes

	public int nodeCount
	{
		get { return nodes.Length; }
	}

	public Node this[int index]
	{
		get { return nodes[index]; }
	}

	bool IsValidNode(int index)
	{
		return index >= 0 && index < nodes.Length;
	}

	/// <summary>
	/// Node index of the cell, or -1 when the cell has no node.
	/// </summary>
	public int FindNodeIndexAt(IgCoord coord)
	{
		int index;
		return nodeByCellId.TryGetValue(coord.id, out index) ? index : -1;
	}

	public int FindNodeIndexAt(Vector3 position)
	{
		if (grid == null)
			return -1;
		return FindNodeIndexAt(grid.RemapToCoord(position));
	}

	public Vector3 GetNodePosition(int index)
	{
		return nodes[index].position;
	}

	/// <summary>
	/// The linked neighbour on that side, or -1.
	/// </summary>
	public int TryStep(int index, IgSide side)
	{
		if (!IsValidNode(index))
			return -1;
		return nodes[index].Neighbour(side);
	}

	#endregion

	#region Locks

	public NodeLockDelegate GetNodeLockDelegate()
	{
		return nodeLock;
	}

	public void SetNodeLockDelegate(NodeLockDelegate nodeLock)
	{
		this.nodeLock = nodeLock ?? NoLock;
	}

	/// <summary>
	/// Nodes reported by this delegate can't be left or entered across a fence, even a lifted one.
	/// Takes effect on the next UpdateMovementGraph.
	/// </summary>
	public void SetNodeLinkLockDelegate(NodeLockDelegate nodeLinkLock)
	{
		this.nodeLinkLock = nodeLinkLock ?? NoLock;
	}

	/// <summary>
	/// A missing node (-1) counts as locked.
	/// </summary>
	public bool IsNodeLocked(int index)
	{
		if (!IsValidNode(index))
			return true;
		return nodeLock(index);
	}

	#endregion

	#region Line of sight

	int SightStep(int index, IgSide side)
	{
		int n = nodes[index].Neighbour(side);
		if (n == -1 || IsNodeLocked(n))
			return -1;
		return n;
	}

	/// <summary>
	/// Walks the cells crossed by the segment between the two cell centres. Both ends and every
	/// crossed cell need an unlocked node, and each step between them a link. Where the segment
	/// passes exactly through a cell corner, either way around the corner will do.
	/// </summary>
	public bool CheckLine(IgCoord from, IgCoord to)
	{
		int cur = FindNodeIndexAt(from);
		int goal = FindNodeIndexAt(to);
		if (IsNodeLocked(cur) || IsNodeLocked(goal))
			return false;

		int dc = to.col - from.col;
		int dr = to.row - from.row;
		int nc = Math.Abs(dc);
		int nr = Math.Abs(dr);
		IgSide sideCol = dc > 0 ? IgSide.East : IgSide.West;
		IgSide sideRow = dr > 0 ? IgSide.North : IgSide.South;

		int ic = 0;
		int ir = 0;
		while (ic < nc || ir < nr)
		{
			// The segment meets the next column border at (ic + 0.5) / nc of its length and the
			// next row border at (ir + 0.5) / nr; whichever comes first is crossed first.
			long tc = (long)(2 * ic + 1) * nr;
			long tr = (long)(2 * ir + 1) * nc;
			int next;
			if (tc == tr)
			{
				next = -1;
				int viaCol = SightStep(cur, sideCol);
				if (viaCol != -1)
					next = SightStep(viaCol, sideRow);
				if (next == -1)
				{
					int viaRow = SightStep(cur, sideRow);
					if (viaRow != -1)
						next = SightStep(viaRow, sideCol);
				}
				++ic;
				++ir;
			}
			else if (tc < tr)
			{
				next = SightStep(cur, sideCol);
				++ic;
			}
			else
			{
				next = SightStep(cur, sideRow);
				++ir;
			}

			if (next == -1)
				return false;
			cur = next;
		}

		return cur == goal;
	}

	#endregion

	#region Searches

	static int[] TracePath(int[] parent, int goal)
	{
		List<int> path = new List<int>();
		for (int n = goal; ; n = parent[n])
		{
			path.Add(n);
			if (parent[n] == n)
				break;
		}
		path.Reverse();
		return path.ToArray();
	}

	/// <summary>
	/// Shortest path by steps, from start to goal inclusive. Locked nodes are not entered, except
	/// that the start node (where the unit stands) is always left.
	/// </summary>
	public bool FindPath(int start, int goal, out int[] path)
	{
		path = new int[0];
		if (!IsValidNode(start) || !IsValidNode(goal))
			return false;
		if (start == goal)
		{
			path = new int[] { start };
			return true;
		}

		int[] parent = new int[nodes.Length];
		for (int i = 0; i < parent.Length; ++i)
			parent[i] = -1;
		parent[start] = start;

		Queue<int> queue = new Queue<int>();
		queue.Enqueue(start);
		while (queue.Count > 0)
		{
			int cur = queue.Dequeue();
			foreach (int n in nodes[cur].links)
			{
				if (n == -1 || parent[n] != -1 || IsNodeLocked(n))
					continue;
				parent[n] = cur;
				if (n == goal)
				{
					path = TracePath(parent, goal);
					return true;
				}
				queue.Enqueue(n);
			}
		}
		return false;
	}

	public bool FindPath(Vector3 from, Vector3 to, out int[] path)
	{
		return FindPath(FindNodeIndexAt(from), FindNodeIndexAt(to), out path);
	}

	/// <summary>
	/// Nodes reachable from start within maxSteps steps, start included, without entering nodes
	/// that isLocked reports. isLocked stands in for the graph's own node locks. A locked or
	/// missing start gives an empty set.
	/// </summary>
	public IgIntSet FindReachableNodes(IgCoord start, int maxSteps, NodeLockDelegate isLocked)
	{
		IgIntSet result = new IgIntSet();
		int s = FindNodeIndexAt(start);
		if (s == -1 || isLocked(s))
			return result;

		int[] steps = new int[nodes.Length];
		for (int i = 0; i < steps.Length; ++i)
			steps[i] = -1;
		steps[s] = 0;
		result.Add(s);

		Queue<int> queue = new Queue<int>();
		queue.Enqueue(s);
		while (queue.Count > 0)
		{
			int cur = queue.Dequeue();
			if (steps[cur] >= maxSteps)
				continue;
			foreach (int n in nodes[cur].links)
			{
				if (n == -1 || steps[n] != -1 || isLocked(n))
					continue;
				steps[n] = steps[cur] + 1;
				result.Add(n);
				queue.Enqueue(n);
			}
		}
		return result;
	}

	/// <summary>
	/// The node nearest to start, by steps, that acceptable takes; the search only passes through
	/// nodes that passable lets through. The start node itself is a candidate only with
	/// includeStart. Returns -1 when there is none.
	/// </summary>
	public int FindNearestAcceptableNode(int start, Predicate<Node> acceptable, Predicate<int> passable, bool includeStart)
	{
		if (!IsValidNode(start))
			return -1;

		bool[] visited = new bool[nodes.Length];
		visited[start] = true;

		Queue<int> queue = new Queue<int>();
		queue.Enqueue(start);
		while (queue.Count > 0)
		{
			int cur = queue.Dequeue();
			if ((cur != start || includeStart) && acceptable(nodes[cur]))
				return cur;
			foreach (int n in nodes[cur].links)
			{
				if (n == -1 || visited[n] || !passable(n))
					continue;
				visited[n] = true;
				queue.Enqueue(n);
			}
		}
		return -1;
	}

	/// <summary>
	/// The target cell nearest to start by steps, without entering nodes that isLocked reports
	/// (in place of the graph's own node locks). count is the number of steps to it. Returns
	/// IgCoord.invalid, with count int.MaxValue, when no target can be reached.
	/// </summary>
	public IgCoord FindNearestNode(IgCoord start, IgCoord[] targets, NodeLockDelegate isLocked, out int count)
	{
		count = int.MaxValue;
		int s = FindNodeIndexAt(start);
		if (s == -1 || targets == null || targets.Length == 0)
			return IgCoord.invalid;

		HashSet<int> targetIds = new HashSet<int>();
		foreach (IgCoord t in targets)
			targetIds.Add(t.id);

		int[] steps = new int[nodes.Length];
		for (int i = 0; i < steps.Length; ++i)
			steps[i] = -1;
		steps[s] = 0;

		Queue<int> queue = new Queue<int>();
		queue.Enqueue(s);
		while (queue.Count > 0)
		{
			int cur = queue.Dequeue();
			if (targetIds.Contains(nodes[cur].coord.id))
			{
				count = steps[cur];
				return nodes[cur].coord;
			}
			foreach (int n in nodes[cur].links)
			{
				if (n == -1 || steps[n] != -1 || isLocked(n))
					continue;
				steps[n] = steps[cur] + 1;
				queue.Enqueue(n);
			}
		}
		return IgCoord.invalid;
	}

	#endregion
}
