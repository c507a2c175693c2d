using UnityEngine;

/// <summary>
/// Marks an object (with everything under it) that the camera's outline of hidden units leaves out.
/// </summary>
public class IgObjectWithoutContour : MonoBehaviour
{
	public static bool Check(GameObject obj)
	{
		return obj != null && obj.GetComponent<IgObjectWithoutContour>() != null;
	}
}
