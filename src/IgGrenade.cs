/*
 * A thrown grenade that spawns its explosion on firing, hides its own renderers and runs the
 * task's hit effects, then destroys both objects when it finishes.
 */
using UnityEngine;

public class IgGrenade : IgThrowableObject
{
	public GameObject explosion;
	private GameObject			explosionInstance;

	public override void OnStart()
	{
	}

	public override void OnFire()
	{
		if (explosion != null)
		{
			explosionInstance = (GameObject) Instantiate(explosion, transform.position, Quaternion.identity);

			// The finish time is the longest of all particle system durations and the root
			// animation clip length, starting from 0. Without an explosion prefab it is not set.
			float duration = 0;

			foreach (ParticleSystem fx in explosionInstance.GetComponentsInChildren<ParticleSystem>(true))
			{
				if (fx != null)
				{
					IgMath.UpdateMax(ref duration, fx.duration);
				}
			}

			AnimationClip clip = explosionInstance.animation ? explosionInstance.animation.clip : null;

			if (clip != null)
			{
				IgMath.UpdateMax(ref duration, clip.length);
			}

			SetTimeToFinish(duration);
		}

				IgUtils.ForeachRecursively(gameObject, o => { if (o.renderer != null) { o.renderer.enabled = false; } } );
		task.EventFire();
		task.PlayHitAnimations();
		task.PlayBloodEffects(IgUnit.DamageType.Explosion);
		task.PlaySkillEffects();
	}

	public override void OnFinish()
	{
		DestroyObject(explosionInstance);
		DestroyObject(gameObject);
	}
}
