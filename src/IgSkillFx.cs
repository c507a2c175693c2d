using UnityEngine;

/// <summary>
/// An effect of a skill played on a unit that looks after its own end: IgUtils.PlayParticleEffect
/// hands it the unit instead of cleaning the effect up on the owner.
/// </summary>
public class IgSkillFx : MonoBehaviour
{
	[HideInInspector]
	public IgUnit owner;

	public virtual void OnActivate(IgUnit owner)
	{
		this.owner = owner;
	}
}
