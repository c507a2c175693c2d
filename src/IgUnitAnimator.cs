using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays a unit's animations on its model's Animation component. Every play reports how long it
/// lasts (the clip's length, or a default length when the model has no such clip), and the
/// "is playing" checks go by that time, so scripts can wait on them with or without clips.
/// </summary>
public class IgUnitAnimator
{
	public const string a_idle = "idle";
	public const string a_run = "run";
	public const string a_die = "die";
	public const string a_dead = "dead";
	public const string a_use = "use";
	public const string a_aim = "aim";
	public const string a_hit = "hit";
	public const string a_attack_primary = "attack_primary";
	public const string a_attack_secondary_a = "attack_secondary_a";
	public const string a_attack_secondary_b = "attack_secondary_b";
	public const string a_special_idle = "special_idle_";

	private const float defaultDieLength = 1.5f;
	private const float defaultUseLength = 1.0f;
	private const float defaultAttackLength = 1.0f;
	private const float defaultSpecialIdleLength = 2.0f;
	private const float crossFadeTime = 0.2f;

	public enum State
	{
		Idle,
		Run,
		Aim,
		Attack,
		Use,
		SpecialIdle,
		Die,
		Dead,
	}

	public enum AimSide
	{
		None,
		Left,
		Right,
	}

	/// <summary>
	/// One playing animation, as StoreCurrentAnimations saw it.
	/// </summary>
	public class StoreData
	{
		public string name;
		public float time;
		public float weight;
		public float speed;
	}

	private readonly IgUnit unit;

	/// <summary>
	/// The Animation component of the unit's model.
	/// </summary>
	public Animation animation { get; private set; }

	/// <summary>
	/// While locked, the unit plays no special idle by itself.
	/// </summary>
	public IgLocker disableSpecialIdle = new IgLocker();

	public State state { get; private set; }
	public AimSide aimSide { get; private set; }

	private string playingClip;
	private float playingUntil = -1f;
	private string[] specialIdles;

	public IgUnitAnimator(IgUnit unit, GameObject body)
	{
		this.unit = unit;
		animation = body != null ? body.GetComponent<Animation>() : null;
		state = State.Idle;
	}

	private static float now
	{
		get { return Time.time; }
	}

	private bool HasClip(string name)
	{
		return animation != null && !string.IsNullOrEmpty(name) && animation.GetClip(name) != null;
	}

	/// <summary>
	/// Plays a clip once, blending from the current one, and returns how long it lasts.
	/// </summary>
	private float PlayOnce(string clip, float defaultLength, State newState)
	{
		float length = defaultLength;
		if (HasClip(clip))
		{
			length = animation.GetClip(clip).length;
			animation.CrossFade(clip, crossFadeTime, PlayMode.StopAll);
		}
		state = newState;
		playingClip = clip;
		playingUntil = now + length;
		return length;
	}

	/// <summary>
	/// Loops a clip (idle, run, aim, the dead pose).
	/// </summary>
	private void Loop(string clip, State newState, bool immediately)
	{
		if (HasClip(clip))
		{
			if (immediately)
				animation.Play(clip, PlayMode.StopAll);
			else
				animation.CrossFade(clip, crossFadeTime, PlayMode.StopAll);
		}
		state = newState;
		playingClip = clip;
		playingUntil = -1f;
	}

	private bool IsPlayingOnce(State s)
	{
		return state == s && playingUntil >= 0f && now < playingUntil;
	}

	private static string StateClip(State s)
	{
		switch (s)
		{
			case State.Run: return a_run;
			case State.Aim: return a_aim;
			case State.Dead: return a_dead;
			case State.Die: return a_die;
			case State.Use: return a_use;
			default: return a_idle;
		}
	}

	/// <summary>
	/// Puts the unit in a state at once (immediately: without blending).
	/// </summary>
	public void ForceState(State s, AimSide side, bool immediately)
	{
		aimSide = side;
		if (s == State.Dead && HasClip(a_die) && !HasClip(a_dead))
		{
			// A model without a dead pose lies at the end of its death.
			AnimationState st = animation[a_die];
			animation.Play(a_die, PlayMode.StopAll);
			if (st != null)
				st.time = st.length;
			state = State.Dead;
			playingClip = a_die;
			playingUntil = -1f;
			return;
		}
		Loop(StateClip(s), s, immediately);
	}

	public void SwitchToIdle()
	{
		Loop(a_idle, State.Idle, false);
	}

	public void SwitchToRun()
	{
		Loop(a_run, State.Run, false);
	}

	/// <summary>
	/// The attack of a skill slot; returns its length.
	/// </summary>
	public float Attack(IgSkill.Type type)
	{
		string clip;
		switch (type)
		{
			case IgSkill.Type.SecondaryA: clip = a_attack_secondary_a; break;
			case IgSkill.Type.SecondaryB: clip = a_attack_secondary_b; break;
			default: clip = a_attack_primary; break;
		}
		return PlayOnce(clip, defaultAttackLength, State.Attack);
	}

	/// <summary>
	/// The unit uses something (a switch, a door); returns the length.
	/// </summary>
	public float PlayUse()
	{
		return PlayOnce(a_use, defaultUseLength, State.Use);
	}

	public float PlayDie()
	{
		return PlayOnce(a_die, defaultDieLength, State.Die);
	}

	public bool IsPlayingDead()
	{
		return IsPlayingOnce(State.Die);
	}

	/// <summary>
	/// The model's special idle clips: special_idle_1, special_idle_2 ...
	/// </summary>
	private string[] SpecialIdles()
	{
		if (specialIdles != null)
			return specialIdles;
		List<string> list = new List<string>();
		for (int i = 1; HasClip(a_special_idle + i); ++i)
			list.Add(a_special_idle + i);
		specialIdles = list.ToArray();
		return specialIdles;
	}

	/// <summary>
	/// Plays special idle number index (from 0); a negative index plays a random one. Returns the
	/// length, 0 when the model has none.
	/// </summary>
	public float PlaySpecialIdle(int index)
	{
		string[] idles = SpecialIdles();
		if (idles.Length == 0)
			return 0f;
		if (index < 0 || index >= idles.Length)
			index = UnityEngine.Random.Range(0, idles.Length);
		return PlaySpecialIdle(idles[index]);
	}

	/// <summary>
	/// Plays the named special idle clip and returns its length.
	/// </summary>
	public float PlaySpecialIdle(string clip)
	{
		return PlayOnce(clip, defaultSpecialIdleLength, State.SpecialIdle);
	}

	/// <summary>
	/// A random special idle, unless special idles are disabled or the unit is busy.
	/// </summary>
	public void PlayRandomSpecialIdle()
	{
		if (disableSpecialIdle || state != State.Idle || (unit != null && (unit.dead || unit.IsBusy())))
			return;
		PlaySpecialIdle(-1);
	}

	public bool IsPlayingSpecialIdle()
	{
		return IsPlayingOnce(State.SpecialIdle);
	}

	/// <summary>
	/// Plays a clip on top of the others on the given layer, limited to the bone under the model
	/// (an upper body movement while running).
	/// </summary>
	public void PlayMixin(string clip, string bone, int layer, WrapMode wrapMode)
	{
		if (!HasClip(clip))
			return;
		AnimationState st = animation[clip];
		if (st == null)
			return;
		st.layer = layer;
		st.wrapMode = wrapMode;
		if (!string.IsNullOrEmpty(bone))
		{
			Transform t = IgUtils.FindTransform(bone, animation.transform);
			if (t != null)
				st.AddMixingTransform(t);
		}
		animation.CrossFade(clip, crossFadeTime);
	}

	public void StopMixin(string clip)
	{
		if (!HasClip(clip))
			return;
		animation.Blend(clip, 0f, crossFadeTime);
	}

	/// <summary>
	/// The animations playing now, with their times, to be given back to RestoreCurrentAnimations
	/// after the model was rebuilt.
	/// </summary>
	public StoreData[] StoreCurrentAnimations()
	{
		List<StoreData> list = new List<StoreData>();
		if (animation != null)
		{
			foreach (AnimationState st in animation)
			{
				if (st != null && st.enabled)
					list.Add(new StoreData { name = st.name, time = st.time, weight = st.weight, speed = st.speed });
			}
		}
		return list.ToArray();
	}

	public void RestoreCurrentAnimations(StoreData[] data)
	{
		if (data == null || animation == null)
			return;
		foreach (StoreData d in data)
		{
			if (!HasClip(d.name))
				continue;
			AnimationState st = animation[d.name];
			if (st == null)
				continue;
			st.enabled = true;
			st.time = d.time;
			st.weight = d.weight;
			st.speed = d.speed;
		}
	}
}
