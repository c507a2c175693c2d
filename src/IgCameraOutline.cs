/*
 * Outlines units, boss attack targets, spawn targets and combat drop objects that the current view
 * cannot see. It moves their renderer objects onto two outline layers and redraws them with
 * replacement shaders after the main camera renders. LateUpdate re-runs ProcessUpdate on a timer
 * or when forced; ProcessUpdate disables every group, then re-adds the candidates hidden by the
 * grid visibility graph or by a wall sphere cast. Each group caches the renderer objects under its
 * root and records whether it gets a full contour or a plain one. OnPostRender pairs SetLayers,
 * DrawContours and RestoreLayers once per contour kind, so every object returns to its own layer
 * before the next pass.
 */
using System;
using UnityEngine;

/// <summary>
/// Цель - определить объекты сцены, которые не видны с текущей точки зрения и соответственно его перерисовать 
/// (обвести внешним контуром, так чтобы стало понятно, где находится данная точка)
/// </summary>
public class IgCameraOutline : IgSingletonMonoBehaviour<IgCameraOutline>
{
    /// <summary>
    /// Objects on this layer keep it and are never outlined; RestoreLayers leaves them alone too,
    /// because their layer never equals a group's outline layer.
    /// </summary>
    private const int				CharacterSceneInterfaceLayer	= 17;

    /// <summary>
    /// Kept disabled so Unity never renders it by itself; it draws only through RenderWithShader in
    /// DrawContours.
    /// </summary>
    private Camera					sceneCamera;

    private Shader					outlineShaderPass1a;
    private Shader					outlineShaderPass1b;
    private Shader					outlineShaderPass2a;
    private Shader					outlineShaderPass2b;
    private Shader					outlineShaderPass2c;
    private Shader					outlineShaderPass2d;

    /// <summary>
    /// One entry per root object; AddGroup adds entries and ProcessUpdate only disables them, so a
    /// root's cached renderer list is reused on later updates.
    /// </summary>
    private OutlineGroups[]			outlineGroups		= new OutlineGroups[0];

    /// <summary>
    /// Renderer objects added since the last ProcessUpdate; zero lets OnPostRender skip all outline
    /// work.
    /// </summary>
    private int						objectsCount		= 0;
    private float					timer				= 0f;
    /// <summary>
    /// At 60 fps, with a frame time of about 0.0167 s, this makes ProcessUpdate run roughly every
    /// sixth frame unless forced.
    /// </summary>
    private static readonly float	updatePeriod		= 0.1f;

    public int						outlineLayer1;
    public int						outlineLayer2;
    /// <summary>
    /// Target point height above an object's position and radius of the wall sphere cast in
    /// CheckObjectSphere.
    /// </summary>
    public float					sphereOffset		= 0.7f;
    public float					sphereRadius		= 0.2f;
    public LayerMask				wallsLayerMask;

    public bool						forseUpdate			= false;
    
	public override bool Awake()
	{
		if (!base.Awake()) {
			return false;
		}

		return true;
	}

	// Use this for initialization
	private void Start()
	{
		GameObject		cameraObject;

		cameraObject							= new GameObject("CameraOutline");
		cameraObject.transform.parent			= gameObject.transform;
		cameraObject.transform.localPosition	= Vector3.zero;
		cameraObject.transform.localRotation	= Quaternion.identity;

		sceneCamera								= cameraObject.AddComponent<Camera>();
		sceneCamera.enabled						= false;

		outlineShaderPass1a						= (Shader)Resources.Load("Shaders/IgOutlinePass1a");
		outlineShaderPass1b						= (Shader)Resources.Load("Shaders/IgOutlinePass1b");

		outlineShaderPass2a						= (Shader)Resources.Load("Shaders/IgOutlinePass2a");
		outlineShaderPass2b						= (Shader)Resources.Load("Shaders/IgOutlinePass2b");
		outlineShaderPass2c						= (Shader)Resources.Load("Shaders/IgOutlinePass2c");
		outlineShaderPass2d						= (Shader)Resources.Load("Shaders/IgOutlinePass2d");

		timer									= 0f;

		// A world change forces a re-evaluation on the next LateUpdate instead of waiting for the
		// timer.
		IgSingletonMonoBehaviour<IgGame>.i.ChangeWorldEvent += ForseUpdate;
	}

	/// <summary>
	/// Moves every object of the enabled groups with this contour kind onto its group's outline
	/// layer, saving the old layer first; returns true only if at least one object moved, so an
	/// empty render pass is skipped.
	/// </summary>
	private bool SetLayers(bool fullContour)
	{
		bool	setOutline	= false;

		for (int groupIndex = 0; groupIndex < outlineGroups.Length; groupIndex++) {
			OutlineGroups	group	= outlineGroups[groupIndex];
			if (!group.enabled) {
				continue;
			}
			if (group.fullContour != fullContour) {
				continue;
			}

			// group is a struct copy, so the pruned array must be stored back; the oldLayer writes
			// below need no store back because they go into the shared objects array.
			IgUtils.ArrayRemoveIf(ref group.objects, i => i.obj == null);
			outlineGroups[groupIndex].objects	= group.objects;

			for (int index = 0; index < group.objects.Length; index++) {
				group.objects[index].oldLayer	= group.objects[index].obj.layer;

				// Интерфейс не обводим
				if (group.objects[index].obj.layer == CharacterSceneInterfaceLayer) {
					continue;
				}

				setOutline							= true;
				group.objects[index].obj.layer		= group.outlineLayer;
			}
		}
		return setOutline;
	}

	/// <summary>
	/// Restores only objects still on their group's outline layer, so objects that were never moved
	/// (interface layer, other contour kind) keep their layer.
	/// </summary>
	private void RestoreLayers()
	{
		for (int groupIndex = 0; groupIndex < outlineGroups.Length; groupIndex++) {
			OutlineGroups		group	= outlineGroups[groupIndex];
			if (!group.enabled) {
				continue;
			}

			IgUtils.ArrayRemoveIf(ref group.objects, i => i.obj == null);

			foreach (OutlineObject objectOutline in group.objects) {
				if (objectOutline.obj.layer == group.outlineLayer) {
					objectOutline.obj.layer = objectOutline.oldLayer;
				}
			}
		}
	}
	
	private void DrawContours(bool fullContour)
	{
		// First pass: both team layers are drawn together. Full contours clear only the depth
		// first, while plain contours draw over the existing image.
		sceneCamera.cullingMask	= (1 << outlineLayer1) | (1 << outlineLayer2);
		sceneCamera.clearFlags	= fullContour ? CameraClearFlags.Depth : CameraClearFlags.Nothing;
		sceneCamera.RenderWithShader(fullContour ? outlineShaderPass1b : outlineShaderPass1a, null);

        // Each team layer is then drawn alone with its own shader over the image; a culling mask
        // has one bit per layer, so layers 8 and 9 give 256, 512 and together 768.
        sceneCamera.cullingMask = (1 << outlineLayer1);
        sceneCamera.clearFlags	= CameraClearFlags.Nothing;
		sceneCamera.RenderWithShader(fullContour ? outlineShaderPass2c : outlineShaderPass2a, null);

		sceneCamera.cullingMask	= (1 << outlineLayer2);
		sceneCamera.clearFlags	= CameraClearFlags.Nothing;
		sceneCamera.RenderWithShader(fullContour ? outlineShaderPass2d : outlineShaderPass2b, null);
	}
	
	/// <summary>
	/// Unity calls this after the camera on this object has rendered, so the outlines land on the
	/// finished frame; plain contours are drawn before full ones.
	/// </summary>
	void OnPostRender()
	{
		if (objectsCount == 0) {
			return;
		}

		if (sceneCamera == null) {
			return;
		}

		// почему-то значения могут отличаться в редакторе между сценами
		sceneCamera.CopyFrom(camera);
		// CopyFrom overwrites the helper camera every frame; the copied clear flags and mask are
		// saved so they can be put back after DrawContours changes them.
		CameraClearFlags	flags		= sceneCamera.clearFlags;
		int					cullingMask	= sceneCamera.cullingMask;

		try {
			if (SetLayers(false)) {
				DrawContours(false);
				RestoreLayers();
			}

			if (SetLayers(true)) {
				DrawContours(true);
				RestoreLayers();
			}
		} catch {
			// An exception during drawing is swallowed once the layers are restored, so no object
			// stays on an outline layer.
			RestoreLayers();
		}

		sceneCamera.clearFlags	= flags;
		sceneCamera.cullingMask	= cullingMask;
	}

	private void AddUnit(IgUnit unit, bool fullContour)
	{
		// Team1 units use outlineLayer1; any other side uses outlineLayer2.
		AddGroup(unit.gameObject, unit.side == IgUnit.Side.Team1 ? outlineLayer1 : outlineLayer2, unit, fullContour);
	}
	
	/// <summary>
	/// Finds the group by root and, for a new root, collects its renderer objects once; either way
	/// the group is re-enabled with the current layer, contour kind and unit, and its count is
	/// added to objectsCount.
	/// </summary>
	private void AddGroup(GameObject root, int layer, IgUnit unit, bool fullContour)
	{
		int		idx		= Array.FindIndex(outlineGroups, x => x.root == root);
		if (idx == -1) {
			idx		= outlineGroups.Length;
			Array.Resize(ref outlineGroups, idx + 1);
			outlineGroups[idx].root			= root;
			outlineGroups[idx].objects		= new OutlineObject[0];
			CollectOutlineObjects(root, ref outlineGroups[idx].objects);
		}
		
		objectsCount						+= outlineGroups[idx].objects.Length;

		outlineGroups[idx].outlineLayer		= layer;
		outlineGroups[idx].fullContour		= fullContour;
		outlineGroups[idx].enabled			= true;
		outlineGroups[idx].unit				= unit;

		if (unit) {
			unit.isOutlined	= true;
		}
	}

	/// <summary>
	/// Depth-first walk: when IgObjectWithoutContour.Check is true the whole subtree is skipped;
	/// otherwise the object is added if it has a renderer and passes the name filters, and its
	/// children are visited even when it was not added.
	/// </summary>
	private void CollectOutlineObjects(GameObject obj, ref OutlineObject[] objects)
	{
		if (IgObjectWithoutContour.Check(obj)) {
			return;
		}

		if (obj.renderer != null && obj.name != "shadow" && !obj.name.Contains("FX_Shell")) {
            int n = objects.Length;
			Array.Resize<OutlineObject>(ref objects, n + 1);
			objects[n].obj	= obj;
		}

		for (int i = 0, n = obj.transform.GetChildCount(); i < n; ++i) {
			CollectOutlineObjects(obj.transform.GetChild(i).gameObject, ref objects);
		}
	}

	private struct OutlineGroups
	{
		public GameObject		root;
		public OutlineObject[]	objects;
		public int				outlineLayer;
		public bool				enabled;
		public bool				fullContour;							// внешний контур рисуется для скрытых объектов
		public IgUnit			unit;
	}

	private struct OutlineObject
	{
		public GameObject	obj;			// Обводимый объект
		public int			oldLayer;		// Слой на котором находился объект
	}

	public void ForseUpdate()
	{
		forseUpdate		= true;
	}

	/// <summary>
	/// A forced update or an expired timer resets the timer to updatePeriod and re-runs
	/// ProcessUpdate.
	/// </summary>
	public void LateUpdate()
	{
		timer			-= Time.deltaTime;
		if (timer <= 0f || forseUpdate) {
			timer		= updatePeriod;
			forseUpdate	= false;
			ProcessUpdate();
		}
	}

	private static bool IsCellInvisible(IgCoord coord)
	{
		IgGraph visibility = IgSingletonMonoBehaviour<IgGame>.instance.visibility;
		int idx = visibility.FindNodeIndexAt(coord);
		return visibility.IsNodeLocked(idx);
	}

	/// <summary>
	/// Returns true when the object counts as visible: an invisible cell gives false with a full
	/// contour, otherwise a wall hit gives false with a plain contour.
	/// </summary>
	private bool CheckObjectVisibility(IgCoord coord, Vector3 position, out bool fullContour)
	{
		if (IsCellInvisible(coord)) {
			fullContour	= true;
			return false;
		}

		fullContour	= false;
		return CheckObjectSphere(position);
	}

	/// <summary>
	/// If any cell is invisible the object is hidden, with a full contour only when all cells are;
	/// for example 2 of 3 invisible gives false and a plain contour.
	/// </summary>
	private bool CheckObjectVisibility(IgCoord[] coords, Vector3 position, out bool fullContour)
	{
		if (CheckCellsInvisible(coords, out fullContour)) {
			return false;
		}
		
		fullContour	= false;
		return CheckObjectSphere(position);
	}

	private bool CheckObjectSphere(Vector3 position)
	{
		// смещение от объекта, чтобы попасть в центр юнита
		Vector3		vectorPos	= position + Vector3.up * sphereOffset;

		// проверяем, будут ли препятствия при пересечении с камерой
		Vector3		vectorCam	= transform.camera.transform.position;
		Vector3		dir			= vectorPos - vectorCam;
		float		dist		= dir.magnitude;
		// A target within 1e-5 of the camera is treated as visible, which avoids normalising a
		// zero vector.
		if (dist > 1e-5f) {
			dir				/= dist;
			int			layerMask	= wallsLayerMask.value;
			RaycastHit	hit;
			if (Physics.SphereCast(vectorCam, sphereRadius, dir, out hit, dist, layerMask)) {
				return false;
			}
		}
		
		return true;
	}

	private bool CheckCellsInvisible(IgCoord[] cells, out bool fullContour)
	{
		int		invisibleCellsCount	= 0;
		foreach (IgCoord coord in cells) {
			if (IsCellInvisible(coord)) {
				++invisibleCellsCount;
			}
		}
		
		// An empty array gives fullContour true but returns false, so nothing is outlined for it.
		fullContour	= (invisibleCellsCount == cells.Length);

		return invisibleCellsCount > 0;
	}

	/// <summary>
	/// Rebuilds the outline set from scratch: all groups are disabled and isOutlined cleared, then
	/// each candidate that fails its visibility check is re-added.
	/// </summary>
	private void ProcessUpdate()
	{
		// пройти по всем объектам
		for (int index = 0; index < outlineGroups.Length; index++) {
			outlineGroups[index].enabled		= false;
			if (outlineGroups[index].unit) {
				outlineGroups[index].unit.isOutlined	= false;
			}
		}

		objectsCount	= 0;

		// отдельно выбрать игроков, вражеских юнитов, их снаряжение для обводки контуром
		IgCoord[]			cells;

		foreach (IgUnit unit in IgUnit.units) {
			if (unit.isBuried) {
				continue;
			}

			if (!unit.drawContour) {
				continue;
			}

			bool				thick;

			// Units without a zone check one cell plus the sphere cast; units with a zone are
			// judged by their cells alone.
			if (unit.unitZone == null) {
				if (!CheckObjectVisibility(unit.coord, unit.position, out thick)) {
					AddUnit(unit, thick);
				}
			} else {
				cells			= unit.unitZone.cells;
				if (CheckCellsInvisible(cells, out thick)) {
					AddUnit(unit, thick);
				}
			}
		}

		// Boss attack targets and spawn targets always use outlineLayer2; their cell comes from
		// mapping the world position onto the grid.
		if (IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated && IgSingletonMonoBehaviour<IgGrid>.isInstantiated) {
		    if (IgSingletonMonoBehaviour<IgSceneUI>.i.bossAttackTargetObjects != null) {
                foreach (GameObject obj in IgSingletonMonoBehaviour<IgSceneUI>.i.bossAttackTargetObjects) {
                    if (obj != null) {
                        IgCoord                 objCoord = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(obj.transform.position);
                        bool fullContour;
                        if (!CheckObjectVisibility(objCoord, obj.transform.position, out fullContour)) {
                            AddGroup(obj, outlineLayer2, null, fullContour);
                        }
                    }
                }
            }
		}

		if (IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated && IgSingletonMonoBehaviour<IgGrid>.isInstantiated) {
		    if (IgSingletonMonoBehaviour<IgSceneUI>.i.spawnTargets != null) {
                foreach (GameObject obj in IgSingletonMonoBehaviour<IgSceneUI>.i.spawnTargets) {
                    if (obj != null) {
                        IgCoord                 objCoord = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(obj.transform.position);
                        bool fullContour;
                        if (!CheckObjectVisibility(objCoord, obj.transform.position, out fullContour)) {
                            AddGroup(obj, outlineLayer2, null, fullContour);
                        }
                    }
                }
            }
		}

		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated) {
			IgCombat.DropObject[]	dropObjects		= IgSingletonMonoBehaviour<IgCombat>.i.GetDropObjects();
			if (dropObjects != null) {
				foreach (IgCombat.DropObject obj in dropObjects) {
					if (obj == null || obj.model == null) {
						continue;
					}

					bool fullContour;
					if (!CheckObjectVisibility(obj.coords, obj.model.transform.position, out fullContour)) {
						// Drops default to outlineLayer1; only a drop whose skill owner is on
						// Team2 uses outlineLayer2.
						bool belongToPlayer	= true;
						if (obj.skill != null && obj.skill.owner != null) {
							belongToPlayer	= obj.skill.owner.side != IgUnit.Side.Team2;
						}
						AddGroup(obj.model.gameObject, belongToPlayer ? outlineLayer1 : outlineLayer2, null, fullContour);
					}
				}
			}
		}
	}
}
