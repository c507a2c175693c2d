using UnityEngine;

/// <summary>
/// Keeps a UI element at a set horizontal position, in UI units along its parent's x axis.
/// </summary>
public class IgPlacement : MonoBehaviour
{
	public float Xalign;

	void Start()
	{
		UpdateAlign();
	}

	public void UpdateAlign()
	{
		Vector3 p = transform.localPosition;
		p.x = Xalign;
		transform.localPosition = p;
	}
}
