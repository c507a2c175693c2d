using UnityEngine;

/// <summary>
/// A route placed in the scene: the points a unit or squad walks through, in order.
/// </summary>
public class IgPatrolRoute : MonoBehaviour
{
	[SerializeField] Vector3[] points = new Vector3[0];

	public Vector3[] Points
	{
		get { return points; }
	}
}
