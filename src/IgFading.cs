using UnityEngine;

/// <summary>
/// Fades the renderers under an object to a target alpha over a given time. Fade sets the goal;
/// the owner calls Process every frame, which moves the alpha on and reports whether the fade is
/// still running (false once the goal is reached, so the owner can drop it).
/// </summary>
public class IgFading
{
	readonly Renderer[] renderers;

	float alpha = 1;
	float from = 1;
	float to = 1;
	float duration = 0;
	float time = 0;

	public IgFading(GameObject target)
	{
		renderers = target != null ? target.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
		alpha = from = to = CurrentAlpha();
	}

	public void Fade(float targetAlpha, float fadeTime)
	{
		from = alpha;
		to = targetAlpha;
		duration = Mathf.Max(fadeTime, 0);
		time = 0;
	}

	/// <summary>
	/// Returns true while the alpha has not yet reached the goal.
	/// </summary>
	public bool Process()
	{
		if (alpha == to)
			return false;

		time += Time.deltaTime;
		alpha = duration > 0 ? Mathf.Lerp(from, to, time / duration) : to;
		if (time >= duration)
			alpha = to;

		Apply(alpha);
		return alpha != to;
	}

	float CurrentAlpha()
	{
		foreach (Renderer r in renderers)
		{
			if (r != null && r.sharedMaterial != null)
				return r.sharedMaterial.color.a;
		}
		return 1;
	}

	void Apply(float a)
	{
		foreach (Renderer r in renderers)
		{
			if (r == null)
				continue;

			foreach (Material m in r.materials)
			{
				if (m == null)
					continue;

				Color c = m.color;
				c.a = a;
				m.color = c;
			}
		}
	}
}
