using UnityEngine;

/// <summary>
/// Root of the reward panel prefab; gives access to its named parts.
/// </summary>
public class IgSpecialRewardSummary : MonoBehaviour
{
	/// <summary>
	/// The component T of the part named name (any depth below the panel); null if there is none.
	/// </summary>
	public T Find<T>(string name) where T : Component
	{
		GameObject part = gameObject.FindChild(name);
		return part != null ? part.GetComponent<T>() : null;
	}
}
