using UnityEngine;

/// <summary>
/// A skill effect that destroys itself once its particles have ended, running on itself so that it
/// outlives the unit it was played on.
/// </summary>
public class IgSkillFxSelfDestructable : IgSkillFx
{
	public override void OnActivate(IgUnit owner)
	{
		base.OnActivate(owner);
		StartCoroutine(IgUtils.DestroyWhenParticlesEnds(gameObject, false));
	}
}
