using System.Collections;
using UnityEngine;

/// <summary>
/// What the lab missions of the MEX pack (P5 to P8, built on mission 3) share: the lab blast
/// ("kirdik") and the walk-in of units that come out of a spawn door.
/// </summary>
public static class MEX_Mission_3
{
	/// <summary>
	/// Spawn animation for IgAutoSpawn.SpawnCoroutine: the unit walks from the door to its end cell
	/// with the camera following it.
	/// </summary>
	public static IEnumerator SpawnAnimation(IgAutoSpawn asp, IgUnit u, IgCoord c)
	{
		yield return IgMissionScript.DefaultSpawnAnimation2(u, c, true);
	}

	/// <summary>
	/// Blast of a lab that has only particles: the one-shot bursts go off, then the lasting
	/// particles (fire, smoke) start. With finish (restoring a destroyed lab after a load) the
	/// bursts are over, so only the lasting particles start.
	/// </summary>
	public static void PlayKirdik_t1(GameObject kirdik, bool finish)
	{
		if (!finish)
			ActivateBursts(kirdik);

		var particle = kirdik.GetComponentRecursively<ParticleSystem>();
		if (particle != null)
			particle.Play();
	}

	/// <summary>
	/// Blast of a lab that also has an animation (the lab falling apart): as PlayKirdik_t1, and the
	/// animation plays. With finish the animation is set to its last frame at once.
	/// </summary>
	public static void PlayKirdik_t2(GameObject kirdik, bool finish)
	{
		PlayKirdik_t1(kirdik, finish);

		var anim = kirdik.GetComponentRecursively<Animation>();
		if (anim == null)
			return;

		anim.Play();
		if (finish) {
			foreach (AnimationState s in anim)
				s.time = s.length;
		}
	}

	static void ActivateBursts(GameObject kirdik)
	{
		// Inactive children are included, the bursts are switched off until the blast.
		foreach (var c in kirdik.GetComponentsInChildren<IgAutoDestructParticles>(true))
			c.Activate();
	}
}
