using UnityEngine;

/// <summary>
/// Particles that are started on demand (Activate) and switch their object off again once they have
/// played out.
/// </summary>
public class IgAutoDestructParticles : MonoBehaviour
{
	private bool active;

	public void Activate()
	{
		gameObject.SetActiveRecursivelySafe(true);
		active = true;
		ParticleSystem p = GetComponent<ParticleSystem>();
		if (p != null)
			p.Play(true);
	}

	void Update()
	{
		if (!active)
			return;
		ParticleSystem p = GetComponent<ParticleSystem>();
		if (p == null || !p.IsAlive(true))
		{
			active = false;
			gameObject.SetActiveRecursivelySafe(false);
		}
	}
}
