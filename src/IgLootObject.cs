/*
 * Spawns a loot model under a new parent raised by the game's loot offset for the target cell,
 * plays its drop then pickup animations along with any play-on-awake sounds, and destroys the
 * parent once both clips have had time to finish.
 */
using UnityEngine;
using System.Collections;

public class IgLootObject : MonoBehaviour
{
	public Transform flyoutPos;

	private GameObject cnt;

	static public IgLootObject Create(string prefab, Vector3 pos)
	{
		GameObject cont = new GameObject();
		cont.transform.position = pos + new Vector3(0, IgSingletonMonoBehaviour<IgGame>.i.GetLootOffset(IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(pos)), 0);

		GameObject go = IgUtils.InstantiatePrefab(prefab, "Loot_" + prefab, cont);

		if (go == null)
		{
			DestroyImmediate(cont);
			// Removes the empty parent and returns null when the prefab could not be instantiated.
			return null;
		}

		IgLootObject loot = go.GetComponent<IgLootObject>();
		loot.cnt = cont;

		return loot;
	}

	void Start()
	{
		Animation anim = animation;
		// Lifetime is the sum of both clip lengths and a missing clip adds nothing; e.g. drop of
		// 1.2 s and no pickup gives 1.2 s.
		float lifeTimeSecs = 0f;

		AnimationState ast = anim["drop"];
		if (ast != null) lifeTimeSecs += ast.length;
		ast = anim["pickup"];
		if (ast != null) lifeTimeSecs += ast.length;

		animation.Play("drop");
		animation.Play("pickup", AnimationPlayMode.Queue);


		AudioSource[] audioSources = GetComponentsInChildren<AudioSource>();

		if (audioSources != null)
			foreach (AudioSource source in audioSources)
				if (source.playOnAwake) source.Play();

		Destroy(cnt, lifeTimeSecs);
	}

	public void PlayFX()
	{
		ParticleSystem[] psystems = gameObject.GetComponentsInChildren<ParticleSystem>();

		foreach (ParticleSystem pSystem in psystems)
			pSystem.Play();
	}
}
