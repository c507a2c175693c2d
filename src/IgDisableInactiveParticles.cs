using UnityEngine;

/// <summary>
/// Keeps a particle effect's object switched off while its particles are not playing; whoever
/// plays them switches the object on first.
/// </summary>
public class IgDisableInactiveParticles : MonoBehaviour
{
	void LateUpdate()
	{
		ParticleSystem p = GetComponent<ParticleSystem>();
		if (p != null && !p.IsAlive(true))
			gameObject.SetActiveRecursivelySafe(false);
	}
}
