/*
 * Receives animation events from a turret's clips. PlayParticles finds particle systems under a
 * named child: a non-zero intParameter searches the whole subtree, zero uses only the child
 * itself. It readies those systems and restarts them, and if floatParameter is positive it stops
 * them after that many seconds. ActivateObject enables a named child and, with a positive delay,
 * disables it again later.
 */
using UnityEngine;
using System.Collections;

public class IgTurretEventHandler : MonoBehaviour
{
	public void PlayParticles(AnimationEvent animEvent)
	{
		float duration = animEvent.floatParameter;
		var particles = PlayParticlesImpl (animEvent.stringParameter, animEvent.intParameter);

		// A zero or negative duration leaves the particles running.
		if (duration > 0) {
			StartCoroutine(DelayedStopParticles(particles, duration));
		}
	}

	private IEnumerator	DelayedStopParticles(ParticleSystem[] particles, float duration)
	{
		yield return new WaitForSeconds (duration);
		IgUnitResources.StopParticlesImpl (particles);
	}

	public ParticleSystem[]	PlayParticlesImpl(string stringParameter, int intParameter)
	{
		var particles = FindObjectsWith<ParticleSystem> ("PlayParticles", stringParameter, intParameter != 0);
		foreach (var p in particles) {
			var autoDestruct = p.GetComponent<IgAutoDestructParticles>();
			if (autoDestruct != null) {
				autoDestruct.Activate();
			}

			var disableInactive = p.GetComponent<IgDisableInactiveParticles>();
			if (disableInactive != null) {
				// The object is activated only when it carries IgDisableInactiveParticles.
				p.gameObject.SetActiveRecursivelySafe(true);
			}
		}
		// Stop before Play makes systems that are already playing start over.
		foreach (var p in particles) {
			p.Stop();
			p.Play();
		}
		return particles;
	}

	private T[] FindObjectsWith<T>(string _func, string _obj_name, bool _recursive) where T : Component
	{
		if (!string.IsNullOrEmpty(_obj_name)) {
			Transform t = IgUtils.FindTransform(_obj_name, transform);
			if (t != null) {
				T[] found = null;
				
				if (_recursive) {
					found = t.GetComponentsInChildren<T>(true);
				} else {
					T component = t.GetComponent<T>();
					if (component) {
						found =  new T[]{ component };
					}
				}

				if (found != null  &&  found.Length > 0) {
					return found;
				}
			}
		}
		// Returns an empty array when the name is empty, the child is missing or nothing is found,
		// so callers can loop without null checks.
		return new T[0];
	}

	public void ActivateObject(AnimationEvent animEvent)
	{
		if (!string.IsNullOrEmpty(animEvent.stringParameter)) {
			Transform t = IgUtils.FindTransform(animEvent.stringParameter, transform);
			if (t != null) {
				t.gameObject.SetActiveRecursivelySafe(true);
			}

			float delay = animEvent.floatParameter;
			if (delay > 0  &&  t != null) {
				StartCoroutine(DelayedDeactivateObject(t.gameObject, delay));
			}
		}
	}
	
	private IEnumerator	DelayedDeactivateObject(GameObject go, float duration)
	{
		yield return new WaitForSeconds (duration);
		// Checked because the object can be destroyed during the wait.
		if (go != null) {
			go.SetActiveRecursivelySafe(false);
		}
	}
}
