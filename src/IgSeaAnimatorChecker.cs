using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The sea's animations of a scene, which are stopped while the unit info screen covers the scene
/// and played again after it.
/// </summary>
public class IgSeaAnimatorChecker : MonoBehaviour
{
	private static readonly List<IgSeaAnimatorChecker> all = new List<IgSeaAnimatorChecker>();

	void Awake()
	{
		if (!all.Contains(this))
			all.Add(this);
	}

	void OnDestroy()
	{
		all.Remove(this);
	}

	public static void StopAll()
	{
		foreach (IgSeaAnimatorChecker c in all.ToArray())
		{
			if (c != null)
				c.SetPlaying(false);
		}
	}

	public static void PlayAll()
	{
		foreach (IgSeaAnimatorChecker c in all.ToArray())
		{
			if (c != null)
				c.SetPlaying(true);
		}
	}

	private void SetPlaying(bool play)
	{
		foreach (Animation a in GetComponentsInChildren<Animation>(true))
		{
			if (play)
				a.Play();
			else
				a.Stop();
		}
	}
}
