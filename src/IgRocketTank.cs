/*
 * Moves a tank prop forward or backward by animation and, while the animation plays, opens the
 * grid fences touching its zone and kills each living unit standing in the zone. Each Move clears
 * the victim counters, squad list and coordinate list, which Update then fills: victims counts
 * kills per current side, squads collects distinct squads of units not originally on Team1, and
 * coords records each kill position. Fences close again once the animation stops, and a loaded
 * save with moved set reopens the fences and snaps to the end of the forward clip.
 */
using UnityEngine;

using System.Linq;

[RequireComponent(typeof(Animation))]
[RequireComponent(typeof(BoxCollider))]
[RequireComponent(typeof(StoreInformation))]
[SaveGameSerialize]
public class IgRocketTank : MonoBehaviour
{
    [DoNotSerialize]
	public IgZone zone;

	[DoNotSerialize]
	private bool moving = false;

	[Serialize]
	private bool moved = false;

	[Serialize][HideInInspector]
	public int[] victims = new int[2] { 0, 0 };

	[Serialize][HideInInspector]
	public string[] squads = new string[0];

	[Serialize][HideInInspector]
	public IgCoord[] coords = new IgCoord[0];

	public WaitForAnimation Move(bool forward)
	{
		string animName = forward ? "forward" : "backward";

		// Holds only the latest direction, so a backward move clears it and a later load will not
		// snap to the forward end.
		moved = forward;
		animation.Play(animName);

		IgUtils.ArrayFill(ref victims, 0);
		squads = new string[0];
		coords = new IgCoord[0];

		return new WaitForAnimation(gameObject, animName);
	}

	void Start()
	{
		if (zone == null) zone = GetComponentInChildren<IgZone>();

		UpdateFences(false);
	}

	void OnDeserialized()
	{
		if (moved)
		{
			UpdateFences(true);
			IgUtils.SetEndOfAnimation(gameObject, "forward");
			moving = true;
		}
	}

	void Update()
	{
		if (animation.isPlaying)
		{
			// Fences open on the first playing frame only; moving then stays true until the
			// animation stops.
			if (!moving)
			{
				UpdateFences(true);
			}
			foreach (IgUnit unit in IgUnit.units)
			{
				if (unit.alive && zone.Check(unit.coord))
				{
					IgUtils.PlayGeometricEffect(unit, "Prefabs/FX/Hit/CHA_Blood_Splash_03_FX", "Hit_RocketTank", unit.position + new Vector3(0, 1, 0), Vector3.zero, 2);

					unit.Kill(IgUnit.DieReason.Tank, true);
					unit.resources.PlayDieSound();
					unit.CreateBloodSpot(false);
					unit.BuryDeadBody(null, true, true);

					if (unit.originalSide != IgUnit.Side.Team1)
					{
						if (!string.IsNullOrEmpty(unit.squad))
							IgUtils.ArrayAppendUnique(ref squads, unit.squad);
					}

					IgUtils.ArrayAppend(ref coords, unit.coord);

					victims[(int)unit.side]++;
				}

				// Dead but unburied units in the zone are buried as well.
				if (!unit.alive && !unit.isBuried && zone.Check(unit.coord))
				{
					unit.BuryDeadBody(null, true, true);
				}
			}

			moving = true;
			return;
		}
		else
		{
			if (moving)
			{
				UpdateFences(false);
			}
			moving = false;
		}
	}

	/// <summary>
	/// True if the unit capsule's centre lies in the rectangle spanned by corners 0 and 2 of the
	/// box footprint, or within the capsule radius of any of its four edges, all in 2D.
	/// </summary>
	private bool CheckCollision(IgUnit unit)
	{
		CapsuleCollider c = (CapsuleCollider)unit.body.collider;

		Vector2 unitCenterW2D = unit.body.transform.TransformPoint(c.center).To2D();

		BoxCollider box = (BoxCollider)collider;

		float halfBoxSizeX = box.size.x / 2;
		float halfBoxSizeZ = box.size.z / 2;

		Vector2[] corners = new Vector2[4]
		{
			transform.TransformPoint(new Vector3(box.center.x - halfBoxSizeX, box.center.y, box.center.z - halfBoxSizeZ)).To2D(),
			transform.TransformPoint(new Vector3(box.center.x + halfBoxSizeX, box.center.y, box.center.z - halfBoxSizeZ)).To2D(),
			transform.TransformPoint(new Vector3(box.center.x + halfBoxSizeX, box.center.y, box.center.z + halfBoxSizeZ)).To2D(),
			transform.TransformPoint(new Vector3(box.center.x - halfBoxSizeX, box.center.y, box.center.z + halfBoxSizeZ)).To2D()
		};

		Rect footprint = Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);

		if (footprint.Contains(unitCenterW2D))
		{
			return true;
		}

		if (IgMath.DistanceToSegment(corners[0], corners[1], unitCenterW2D) <= c.radius)
		{
			return true;
		}

		if (IgMath.DistanceToSegment(corners[1], corners[2], unitCenterW2D) <= c.radius)
		{
			return true;
		}

		if (IgMath.DistanceToSegment(corners[2], corners[3], unitCenterW2D) <= c.radius)
		{
			return true;
		}

		if (IgMath.DistanceToSegment(corners[3], corners[0], unitCenterW2D) <= c.radius)
		{
			return true;
		}

		return false;
	}

	private void UpdateFences(bool open)
	{
		IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.instance;

		// open true disables each fence touching the zone and open false enables them; IgGame is
		// then told the fences changed.
		foreach (int fence in FindFences())
			grid.EnableFence(fence, !open);

		IgSingletonMonoBehaviour<IgGame>.i.OnUpdateFences();
	}

	private int[] FindFences()
	{
		int[] fences = new int[0];

		if (zone != null)
		{
			IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.instance;

			for (int i = 0; i < grid.fenceCount; i++)
			{
				IgCoord c1 = new IgCoord(grid.GetFence(i).cellCoord1);
				IgCoord c2 = new IgCoord(grid.GetFence(i).cellCoord2);

				// A fence counts when either of its two cells lies in the zone.
				if (zone.Check(c1) || zone.Check(c2))
					IgUtils.ArrayAppendUnique(ref fences, i);
			}
		}

		return fences;
	}
}
