/*
 * Plays or stops AudioSource components under a named child transform, driven by animation events.
 * The event's string parameter holds the child name plus option words, and a nonzero int parameter
 * turns on recursive search. The instance methods forward each event to the static Impl methods.
 * Both Impl methods run ParseOptions, find the child with IgUtils.FindTransform, and collect
 * either its own AudioSource or every AudioSource beneath it. With autostop, playing also starts a
 * coroutine that stops those sources once the triggering animation is no longer playing.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("IG/IgAudioSourceControl")]
public class IgAudioSourceControl : MonoBehaviour
{
	/// <summary>
	/// Filled only by ParseOptions; name stays null when the first word is empty, which makes both
	/// Impl methods return early.
	/// </summary>
	class Options
	{
		public string name;
		public bool once;
		public bool recursive;
		public bool autostop;
	}

	public void PlayAudioSource(AnimationEvent animEvent)
	{
		PlayAudioSourceImpl(transform, animEvent.animationState, animEvent.stringParameter, animEvent.intParameter);
	}

	public void StopAudioSource(AnimationEvent animEvent)
	{
		StopAudioSourceImpl(transform, animEvent.animationState, animEvent.stringParameter, animEvent.intParameter);
	}

	static Options ParseOptions(string funcName, Transform root, AnimationState anim, string stringParameter, int intParameters)
	{
		Options opts = new Options();
		opts.recursive = (intParameters != 0);

		// Splits on single spaces, so "Door once autostop" with intParameters 0 gives name "Door",
		// once and autostop true, and recursive false; doubled spaces give empty tokens that match
		// no case and are skipped.
		string[] split = stringParameter.Split(' ');
		if (split.Length > 0 && !string.IsNullOrEmpty(split[0]))
		{
			opts.name = split[0];

			for (int i = 1; i < split.Length; i++)
			{
				string token = split[i];

				if (token != null)
				{
					switch (token)
					{
					case "once":      opts.once      = true; break;
					case "recursive": opts.recursive = true; break;
					case "autostop":  opts.autostop  = true; break;
					}
				}
			}
		}

		return opts;
	}

	public static void PlayAudioSourceImpl(Transform root, AnimationState anim, string stringParameter, int intParameter)
	{
		if (IgSingletonMonoBehaviourAuto<IgAudioManager>.i.disabledSfxSounds)
			return;

		Options opts = ParseOptions("PlayAudioSource", root, anim, stringParameter, intParameter);

		if (opts.name == null)
			return;

		// Truncating normalizedTime skips replays after the first full cycle: 0.7 becomes 0 and
		// plays, while 1.3 becomes 1 and returns.
		if (opts.once && (int)anim.normalizedTime >= 1)
			return;

		Transform target = IgUtils.FindTransform(opts.name, root);
		if (target != null)
		{
			AudioSource[] audioSource = null;

			if (opts.recursive)
			{
				audioSource = target.GetComponentsInChildren<AudioSource>();
			}
			else
			{
				AudioSource targetAudioSource = target.GetComponent<AudioSource>();
				if (targetAudioSource)
					audioSource = new AudioSource[]{ targetAudioSource };
			}

			if (audioSource != null && audioSource.Length > 0)
			{
				foreach (var asrc in audioSource)
				{
					// Stopping first makes every event restart each source from the beginning.
					asrc.Stop();
					asrc.Play();
				}

				if (opts.autostop)
				{
					// Any MonoBehaviour already on the root can host the coroutine; a
					// FakeBehaviour is added only when none exists, and the coroutine destroys it
					// at the end.
					MonoBehaviour behaviour = root.gameObject.GetComponent<MonoBehaviour>()
					                       ?? root.gameObject.AddComponent<FakeBehaviour>();
					behaviour.StartCoroutine(StopAudioWhenAnimationsEnds(behaviour, anim, audioSource));
				}
			}
		}
	}

	public static void StopAudioSourceImpl(Transform root, AnimationState anim, string stringParameter, int intParameter)
	{
		Options opts = ParseOptions("StopAudioSource", root, anim, stringParameter, intParameter);

		if (opts.name == null)
			return;

		Transform target = IgUtils.FindTransform(opts.name, root);
		if (target != null)
		{
			AudioSource[] audioSource = null;

			if (opts.recursive)
			{
				audioSource = target.GetComponentsInChildren<AudioSource>();
			}
			else
			{
				AudioSource targetAudioSource = target.GetComponent<AudioSource>();
				if (targetAudioSource)
					audioSource = new AudioSource[]{ targetAudioSource };
			}

			if (audioSource != null && audioSource.Length > 0)
			{
				foreach (var i in audioSource)
				{
					i.Stop();
				}
			}
		}
	}

	class FakeBehaviour : MonoBehaviour
	{
	}

	static System.Collections.IEnumerator StopAudioWhenAnimationsEnds(MonoBehaviour behaviour, AnimationState anim, AudioSource[] asrc)
	{
		var behaviourWeak = (WeakReference<MonoBehaviour>)behaviour;

		WeakReference<AudioSource>[] asrcWeak = new WeakReference<AudioSource>[asrc.Length];
		var animName = anim.name;
		for (int i=0; i<asrc.Length; ++i)
		{
			asrcWeak[i] = (WeakReference<AudioSource>)asrc[i];
		}

		// Polls once a second using the animation state's name, so the sources stop up to a second
		// after that animation stops on the host.
		while (behaviourWeak.IsAlive && behaviourWeak.Target.animation.IsPlaying(animName))
		{
			yield return new WaitForSeconds(1);
		}

		foreach (var i in asrc)
		{
			var iWeak = (WeakReference<AudioSource>)i;

			if (iWeak.IsAlive)
			{
				iWeak.Target.Stop();
			}
		}

		if (behaviourWeak.IsAlive && behaviourWeak.Target is FakeBehaviour)
		{
			Object.DestroyObject(behaviourWeak.Target);
		}
	}

	/// <summary>
	/// Plays only the named transform's own AudioSource, without the disabledSfxSounds check,
	/// option parsing or Stop-first restart done by PlayAudioSourceImpl.
	/// </summary>
	public static void PlayAudioSource(Transform parent, string _name)
	{
		Transform neededTransform = IgUtils.FindTransform(_name, parent);
		if (neededTransform != null)
		{
			AudioSource audioSource = neededTransform.GetComponent<AudioSource>();
			if (audioSource != null)
			{
				audioSource.Play();
			}
		}
	}
}
