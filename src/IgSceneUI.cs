using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The marks drawn on the battle ground: a quad over the cell of the active ally (following it
/// while it walks), over the selected cell, and over the cells a skill has just hit (for
/// affectedShowTime seconds); markers over the cells a boss will attack and over the cells where
/// enemies will appear. The quads form one mesh, rebuilt by UpdateMesh.
/// </summary>
public class IgSceneUI : IgSingletonMonoBehaviour<IgSceneUI>
{
	/// <summary>
	/// A cell where enemies will appear, and their class when only one enemy comes there.
	/// </summary>
	public class EnemySpawnInfo
	{
		public int coordId;
		public IgUnit.Class? clas;
	}

	public GameObject bossAttackMarkerPrefab;
	public GameObject spawnMarkerPrefab;

	public Color allyCellColor = new Color(0f, 1f, 0f, 0.5f);
	public Color selectedCellColor = new Color(1f, 1f, 0f, 0.5f);
	public Color allyAffectedColor = new Color(0f, 0.5f, 1f, 0.5f);
	public Color enemyAffectedColor = new Color(1f, 0f, 0f, 0.5f);

	/// <summary>
	/// Share of a cell that its quad covers.
	/// </summary>
	public float cellFill = 0.9f;

	/// <summary>
	/// Height of the quads over the ground.
	/// </summary>
	public float groundOffset = 0.02f;

	public float affectedShowTime = 1.5f;

	[HideInInspector]
	public GameObject[] bossAttackTargetObjects;
	[HideInInspector]
	public GameObject[] spawnTargets;

	IgUnit movingUnit;
	IgCoord movingCell = IgCoord.invalid;

	IgCoord[] affectedCells = new IgCoord[0];
	bool affectedByAlly;
	float affectedHideTime;

	Mesh mesh;

	public override bool Awake()
	{
		if (!base.Awake())
			return false;

		MeshFilter filter = GetComponent<MeshFilter>();
		if (filter == null)
			filter = gameObject.AddComponent<MeshFilter>();
		mesh = new Mesh();
		mesh.name = "SceneUI";
		filter.sharedMesh = mesh;

		return true;
	}

	void Update()
	{
		if (affectedCells.Length > 0 && Time.time >= affectedHideTime)
		{
			affectedCells = new IgCoord[0];
			UpdateMesh();
		}
	}

	public void OnStartMoving(IgUnit unit)
	{
		movingUnit = unit;
		movingCell = unit != null ? unit.coord : IgCoord.invalid;
		UpdateMesh();
	}

	public void OnPathNodeEnter(IgCoord pos, IgUnit unit)
	{
		if (unit != movingUnit)
			return;

		movingCell = pos;
		UpdateMesh();
	}

	public void OnEndMoving(IgUnit unit)
	{
		if (unit != movingUnit)
			return;

		movingUnit = null;
		movingCell = IgCoord.invalid;
		UpdateMesh();
	}

	/// <summary>
	/// Marks the cells (nodes of the graph) that a skill hit.
	/// </summary>
	public void ShowAffectedBySkill(int[] nodes, IgGraph graph, bool allySkill)
	{
		var cells = new List<IgCoord>();
		if (nodes != null && graph != null)
		{
			foreach (int n in nodes)
			{
				if (n >= 0 && n < graph.nodeCount)
					cells.Add(graph[n].coord);
			}
		}

		affectedCells = cells.ToArray();
		affectedByAlly = allySkill;
		affectedHideTime = Time.time + affectedShowTime;
		UpdateMesh();
	}

	/// <summary>
	/// Puts a marker over each cell (node of the graph) a boss will attack; null removes them.
	/// </summary>
	public void SetBossAttackCells(int[] nodes, IgGraph graph)
	{
		DestroyMarkers(ref bossAttackTargetObjects);
		if (nodes == null || graph == null || bossAttackMarkerPrefab == null)
			return;

		var list = new List<GameObject>();
		foreach (int n in nodes)
		{
			if (n < 0 || n >= graph.nodeCount)
				continue;
			list.Add(CreateMarker(bossAttackMarkerPrefab, graph[n].coord));
		}
		bossAttackTargetObjects = list.ToArray();
	}

	/// <summary>
	/// Puts a marker over each cell where enemies will appear, tinted with the colour of the
	/// enemy's class when it is known; null removes them.
	/// </summary>
	public void SetEnemySpawnCells(List<EnemySpawnInfo> cells)
	{
		DestroyMarkers(ref spawnTargets);
		if (cells == null || spawnMarkerPrefab == null)
			return;

		var list = new List<GameObject>();
		foreach (EnemySpawnInfo info in cells)
		{
			if (info == null)
				continue;

			GameObject marker = CreateMarker(spawnMarkerPrefab, new IgCoord(info.coordId));
			if (info.clas.HasValue && IgSingletonMonoBehaviour<IgIconsManager>.isInstantiated)
			{
				Color c = IgSingletonMonoBehaviour<IgIconsManager>.i.CharacterGradientColor(info.clas.Value);
				foreach (SpriteRoot s in marker.GetComponentsInChildren<SpriteRoot>(true))
					s.SetColor(c);
			}
			list.Add(marker);
		}
		spawnTargets = list.ToArray();
	}

	GameObject CreateMarker(GameObject prefab, IgCoord coord)
	{
		var go = Instantiate(prefab) as GameObject;
		go.transform.parent = transform;
		go.transform.position = CellCenter(coord);
		return go;
	}

	static void DestroyMarkers(ref GameObject[] markers)
	{
		if (markers != null)
		{
			foreach (GameObject go in markers)
			{
				if (go != null)
					Destroy(go);
			}
		}
		markers = null;
	}

	Vector3 CellCenter(IgCoord coord)
	{
		if (!IgSingletonMonoBehaviour<IgGrid>.isInstantiated)
			return Vector3.zero;
		return IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(coord);
	}

	/// <summary>
	/// Builds the quads again from the current state of the battle.
	/// </summary>
	public void UpdateMesh()
	{
		if (mesh == null)
			return;

		var vertices = new List<Vector3>();
		var colors = new List<Color>();
		var triangles = new List<int>();

		if (IgSingletonMonoBehaviour<IgGrid>.isInstantiated && IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
		{
			IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
			IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.i;

			IgUnit ally = combat.activeAlly;
			if (movingUnit != null && movingCell.isValid)
				AddQuad(grid, movingCell, allyCellColor, vertices, colors, triangles);
			else if (ally != null && ally.alive)
				AddQuad(grid, ally.coord, allyCellColor, vertices, colors, triangles);

			int cell = combat.activeCell;
			if (cell >= 0 && cell < grid.cells.Length)
				AddQuad(grid, grid[cell].coord, selectedCellColor, vertices, colors, triangles);
		}

		if (IgSingletonMonoBehaviour<IgGrid>.isInstantiated)
		{
			foreach (IgCoord c in affectedCells)
				AddQuad(IgSingletonMonoBehaviour<IgGrid>.i, c, affectedByAlly ? allyAffectedColor : enemyAffectedColor, vertices, colors, triangles);
		}

		mesh.Clear();
		mesh.vertices = vertices.ToArray();
		mesh.colors = colors.ToArray();
		mesh.triangles = triangles.ToArray();
	}

	void AddQuad(IgGrid grid, IgCoord coord, Color color, List<Vector3> vertices, List<Color> colors, List<int> triangles)
	{
		Vector3 center = transform.InverseTransformPoint(grid.CalcCellCenterWithHeight(coord));
		center.y += groundOffset;
		float h = grid.cellSize * cellFill * 0.5f;

		int start = vertices.Count;
		vertices.Add(center + new Vector3(-h, 0, -h));
		vertices.Add(center + new Vector3(-h, 0, h));
		vertices.Add(center + new Vector3(h, 0, h));
		vertices.Add(center + new Vector3(h, 0, -h));
		for (int i = 0; i < 4; ++i)
			colors.Add(color);

		triangles.Add(start);
		triangles.Add(start + 1);
		triangles.Add(start + 2);
		triangles.Add(start);
		triangles.Add(start + 2);
		triangles.Add(start + 3);
	}
}
