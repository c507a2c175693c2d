using System.Collections;
using UnityEngine;

/// <summary>
/// A skill effect that is destroyed a fixed time after it started.
/// </summary>
public class IgTimeoutAutoDestroy : IgSkillFx
{
	public float timeout = 3.0f;

	public override void OnActivate(IgUnit owner)
	{
		base.OnActivate(owner);
		StartCoroutine(DestroyAfterTimeout());
	}

	private IEnumerator DestroyAfterTimeout()
	{
		yield return new WaitForSeconds(timeout);
		Destroy(gameObject);
	}
}
