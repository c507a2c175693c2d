using UnityEngine;

/// <summary>
/// A control with no picture: a box collider that takes pointer input and hands it to its input
/// delegates (and the panel above it).
/// </summary>
public class IgInvisibleControl : ControlBase
{
	/// <summary>
	/// Sets the width and height of the hit area, adding the collider when there is none.
	/// </summary>
	public void SetColliderSize(float width, float height)
	{
		BoxCollider box = collider as BoxCollider;
		if (box == null)
			box = gameObject.AddComponent<BoxCollider>();

		box.size = new Vector3(width, height, box.size.z);
	}
}
