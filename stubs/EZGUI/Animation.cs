// Replaces the outside GUI controls library (EZ GUI): animations (EZAnimation and its kinds), the animator that
// runs them over frame time, and transitions (EZTransition: a set of animation elements run together on a
// subject object and its sub-subjects). Time is the engine's unscaled frame time, so the UI keeps moving while
// the game is paused by timeScale.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One running animation of one object.</summary>
public abstract class EZAnimation
{
	public enum ANIM_MODE
	{
		/// <summary>From the current value by the given amount.</summary>
		By,
		/// <summary>From the current value to the given one.</summary>
		To,
		/// <summary>From the first given value to the second.</summary>
		FromTo
	}

	public enum ANIM_TYPE
	{
		Translate,
		Scale,
		FadeSprite,
		FadeSpriteAlpha,
		FadeText,
		FadeTextAlpha
	}

	public enum EASING_TYPE
	{
		Linear,
		Sine
	}

	/// <summary>Value at time t of an ease from start by delta over duration.</summary>
	public delegate float Interpolator(float time, float start, float delta, float duration);

	public delegate void CompletionDelegate(EZAnimation anim);

	public static Interpolator GetInterpolator(EASING_TYPE type)
	{
		switch (type)
		{
			case EASING_TYPE.Sine:
				return (t, s, d, dur) => dur <= 0f ? s + d : -d / 2f * (Mathf.Cos(Mathf.PI * t / dur) - 1f) + s;
			default:
				return (t, s, d, dur) => dur <= 0f ? s + d : s + d * (t / dur);
		}
	}

	public float duration;
	public float delay;
	public ANIM_MODE mode;
	public Interpolator interpolator = GetInterpolator(EASING_TYPE.Linear);
	public CompletionDelegate startDelegate;
	public CompletionDelegate completedDelegate;

	protected GameObject subject;
	float elapsed;
	bool started;
	bool running;

	public bool Running { get { return running; } }

	/// <summary>Starts running in the animator.</summary>
	protected void Begin()
	{
		elapsed = 0f;
		started = false;
		running = true;
		EZAnimator.instance.Add(this);
	}

	/// <summary>Called by the animator each frame; returns false once the animation has ended.</summary>
	internal bool Step(float dt)
	{
		if (!running)
			return false;
		if (subject == null)
		{
			Gone();
			return false;
		}
		elapsed += dt;
		if (elapsed < delay)
			return true;
		if (!started)
		{
			started = true;
			LoadStart();
			if (startDelegate != null)
				startDelegate(this);
			if (!running)
				return false;
		}
		float t = elapsed - delay;
		if (t >= duration)
		{
			Finish();
			return false;
		}
		Apply(interpolator(t, 0f, 1f, duration));
		return true;
	}

	/// <summary>Jumps to the end values and completes.</summary>
	public void End()
	{
		if (!running)
			return;
		if (subject == null)
		{
			Gone();
			return;
		}
		if (!started)
		{
			started = true;
			LoadStart();
		}
		Finish();
	}

	/// <summary>Stops where it is; it does not complete.</summary>
	public void Stop()
	{
		running = false;
	}

	/// <summary>The subject was destroyed: the animation ends without touching it.</summary>
	void Gone()
	{
		running = false;
		if (completedDelegate != null)
			completedDelegate(this);
	}

	void Finish()
	{
		Apply(1f);
		running = false;
		if (completedDelegate != null)
			completedDelegate(this);
	}

	/// <summary>Reads the start values from the subject (for To and By).</summary>
	protected abstract void LoadStart();

	/// <summary>Sets the subject to the value at the given progress (0..1).</summary>
	protected abstract void Apply(float progress);
}

/// <summary>Moves an object's local position.</summary>
public class AnimatePosition : EZAnimation
{
	Vector3 start, end, given, given2;

	public static AnimatePosition Do(GameObject sub, ANIM_MODE mode, Vector3 dest, Interpolator interp, float dur,
		float delay = 0f, CompletionDelegate startDel = null, CompletionDelegate del = null)
	{
		return Do(sub, mode, dest, dest, interp, dur, delay, startDel, del);
	}

	public static AnimatePosition Do(GameObject sub, ANIM_MODE mode, Vector3 start, Vector3 dest, Interpolator interp,
		float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		AnimatePosition a = new AnimatePosition();
		a.subject = sub;
		a.mode = mode;
		a.given = mode == ANIM_MODE.FromTo ? start : dest;
		a.given2 = dest;
		a.interpolator = interp ?? GetInterpolator(EASING_TYPE.Linear);
		a.duration = dur;
		a.delay = delay;
		a.startDelegate = startDel;
		a.completedDelegate = del;
		a.Begin();
		return a;
	}

	protected override void LoadStart()
	{
		Vector3 cur = subject.transform.localPosition;
		switch (mode)
		{
			case ANIM_MODE.By: start = cur; end = cur + given; break;
			case ANIM_MODE.To: start = cur; end = given; break;
			default: start = given; end = given2; break;
		}
	}

	protected override void Apply(float p)
	{
		subject.transform.localPosition = start + (end - start) * p;
	}
}

/// <summary>Scales an object's local scale.</summary>
public class AnimateScale : EZAnimation
{
	Vector3 start, end, given, given2;

	public static AnimateScale Do(GameObject sub, ANIM_MODE mode, Vector3 start, Vector3 dest, Interpolator interp,
		float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		AnimateScale a = new AnimateScale();
		a.subject = sub;
		a.mode = mode;
		a.given = mode == ANIM_MODE.FromTo ? start : dest;
		a.given2 = dest;
		a.interpolator = interp ?? GetInterpolator(EASING_TYPE.Linear);
		a.duration = dur;
		a.delay = delay;
		a.startDelegate = startDel;
		a.completedDelegate = del;
		a.Begin();
		return a;
	}

	protected override void LoadStart()
	{
		Vector3 cur = subject.transform.localScale;
		switch (mode)
		{
			case ANIM_MODE.By: start = cur; end = Vector3.Scale(cur, given); break;
			case ANIM_MODE.To: start = cur; end = given; break;
			default: start = given; end = given2; break;
		}
	}

	protected override void Apply(float p)
	{
		subject.transform.localScale = start + (end - start) * p;
	}
}

/// <summary>Fades the colour (or only the alpha) of the sprites or the texts on one object.</summary>
public class FadeColor : EZAnimation
{
	bool text;
	bool alphaOnly;
	Color given, given2;
	Color[] starts;
	Color[] ends;
	SpriteRoot[] sprites;
	SpriteText[] texts;

	public static FadeColor Do(GameObject sub, bool text, bool alphaOnly, ANIM_MODE mode, Color start, Color dest,
		Interpolator interp, float dur, float delay, CompletionDelegate startDel, CompletionDelegate del)
	{
		FadeColor a = new FadeColor();
		a.subject = sub;
		a.text = text;
		a.alphaOnly = alphaOnly;
		a.mode = mode;
		a.given = mode == ANIM_MODE.FromTo ? start : dest;
		a.given2 = dest;
		a.interpolator = interp ?? GetInterpolator(EASING_TYPE.Linear);
		a.duration = dur;
		a.delay = delay;
		a.startDelegate = startDel;
		a.completedDelegate = del;
		a.Begin();
		return a;
	}

	protected override void LoadStart()
	{
		if (text)
			texts = subject.GetComponents<SpriteText>();
		else
			sprites = subject.GetComponents<SpriteRoot>();
		int n = text ? texts.Length : sprites.Length;
		starts = new Color[n];
		ends = new Color[n];
		for (int i = 0; i < n; i++)
		{
			Color cur = text ? texts[i].color : sprites[i].color;
			Color s, e;
			switch (mode)
			{
				case ANIM_MODE.By: s = cur; e = cur + given; break;
				case ANIM_MODE.To: s = cur; e = given; break;
				default: s = given; e = given2; break;
			}
			if (alphaOnly)
			{
				s = new Color(cur.r, cur.g, cur.b, s.a);
				e = new Color(cur.r, cur.g, cur.b, e.a);
			}
			starts[i] = s;
			ends[i] = e;
		}
	}

	protected override void Apply(float p)
	{
		for (int i = 0; i < starts.Length; i++)
		{
			Color c = Color.Lerp(starts[i], ends[i], p);
			if (text)
			{
				if (texts[i] != null) texts[i].SetColor(c);
			}
			else if (sprites[i] != null)
				sprites[i].SetColor(c);
		}
	}
}

/// <summary>Runs the animations, one step each frame. It lives on its own object that is kept across scene loads.</summary>
public class EZAnimator : MonoBehaviour
{
	static EZAnimator s_Instance;

	[NonSerialized] readonly List<EZAnimation> animations = new List<EZAnimation>();

	public static EZAnimator instance
	{
		get
		{
			if (s_Instance == null)
			{
				GameObject go = new GameObject("EZAnimator");
				DontDestroyOnLoad(go);
				s_Instance = go.AddComponent<EZAnimator>();
			}
			return s_Instance;
		}
	}

	public static bool Exists()
	{
		return s_Instance != null;
	}

	/// <summary>How many animations are running.</summary>
	public static int GetNumAnimations()
	{
		if (s_Instance == null)
			return 0;
		s_Instance.animations.RemoveAll(a => !a.Running);
		return s_Instance.animations.Count;
	}

	internal void Add(EZAnimation anim)
	{
		if (!animations.Contains(anim))
			animations.Add(anim);
	}

	void Update()
	{
		float dt = Time.unscaledDeltaTime;
		foreach (EZAnimation anim in animations.ToArray())
			if (!anim.Step(dt))
				animations.Remove(anim);
	}
}

/// <summary>The settings of one element of a transition.</summary>
[Serializable]
public class AnimParams
{
	public float delay;
	public float duration = 0.5f;
	public EZAnimation.ANIM_MODE mode = EZAnimation.ANIM_MODE.To;
	public EZAnimation.EASING_TYPE easing = EZAnimation.EASING_TYPE.Linear;
	/// <summary>The colour of a fade (the start colour for FromTo).</summary>
	public Color color = Color.white;
	/// <summary>The end colour of a FromTo fade.</summary>
	public Color color2 = Color.white;
	/// <summary>The amount or target of a move or scale (the start for FromTo).</summary>
	public Vector3 vec;
	/// <summary>The end of a FromTo move or scale.</summary>
	public Vector3 vec2;
}

/// <summary>A set of animation elements run together on a main subject and its sub-subjects. Fades apply to
/// the sprites or texts on every subject, moves and scales to the main subject.</summary>
[Serializable]
public class EZTransition
{
	public delegate void OnTransitionEndDelegate(EZTransition transition);

	public string name = "";
	public EZAnimation.ANIM_TYPE[] animationTypes = new EZAnimation.ANIM_TYPE[0];
	public AnimParams[] animParams = new AnimParams[0];

	// Run state. A copy made by Instantiate shares these with its original until it starts, so they are
	// replaced (never changed in place) by Start, Halt and SetSubjects.
	[NonSerialized] GameObject mainSubject;
	[NonSerialized] List<GameObject> subSubjects;
	[NonSerialized] List<EZAnimation> running;
	[NonSerialized] internal OnTransitionEndDelegate onEnd;
	[NonSerialized] bool isRunning;
	[NonSerialized] int generation;

	public EZTransition(string name)
	{
		this.name = name;
	}

	/// <summary>Adds an element of the given kind; its settings are returned to be filled in.</summary>
	public AnimParams AddElement(EZAnimation.ANIM_TYPE type)
	{
		AnimParams p = new AnimParams();
		int n = animParams == null ? 0 : animParams.Length;
		Array.Resize(ref animParams, n + 1);
		Array.Resize(ref animationTypes, n + 1);
		animParams[n] = p;
		animationTypes[n] = type;
		return p;
	}

	public void AddSubSubject(GameObject go)
	{
		if (go == null)
			return;
		List<GameObject> l = subSubjects == null ? new List<GameObject>() : new List<GameObject>(subSubjects);
		if (!l.Contains(go))
			l.Add(go);
		subSubjects = l;
	}

	/// <summary>Sets the main subject and the sub-subjects at once.</summary>
	internal void SetSubjects(GameObject main, List<GameObject> subs)
	{
		mainSubject = main;
		subSubjects = new List<GameObject>(subs);
	}

	public bool IsRunning()
	{
		return isRunning;
	}

	/// <summary>Seconds the transition takes: the latest end (delay plus duration) of its elements.</summary>
	public float Duration()
	{
		float d = 0f;
		if (animParams != null)
			foreach (AnimParams p in animParams)
				if (p != null)
					d = Mathf.Max(d, p.delay + p.duration);
		return d;
	}

	/// <summary>Starts every element on the subjects. A transition with nothing to animate ends at once.</summary>
	public void Start()
	{
		Halt();
		isRunning = true;
		int gen = ++generation;
		List<EZAnimation> made = new List<EZAnimation>();
		int n = animParams == null ? 0 : Mathf.Min(animParams.Length, animationTypes.Length);
		for (int i = 0; i < n; i++)
		{
			AnimParams p = animParams[i];
			if (p == null)
				continue;
			EZAnimation.Interpolator interp = EZAnimation.GetInterpolator(p.easing);
			// For To and By the first value is the target or the amount; for FromTo the second is the end.
			bool fromTo = p.mode == EZAnimation.ANIM_MODE.FromTo;
			Vector3 vecEnd = fromTo ? p.vec2 : p.vec;
			Color colorEnd = fromTo ? p.color2 : p.color;
			switch (animationTypes[i])
			{
				case EZAnimation.ANIM_TYPE.Translate:
					if (mainSubject != null)
						made.Add(AnimatePosition.Do(mainSubject, p.mode, p.vec, vecEnd, interp, p.duration, p.delay, null, null));
					break;
				case EZAnimation.ANIM_TYPE.Scale:
					if (mainSubject != null)
						made.Add(AnimateScale.Do(mainSubject, p.mode, p.vec, vecEnd, interp, p.duration, p.delay, null, null));
					break;
				default:
					bool text = animationTypes[i] == EZAnimation.ANIM_TYPE.FadeText || animationTypes[i] == EZAnimation.ANIM_TYPE.FadeTextAlpha;
					bool alpha = animationTypes[i] == EZAnimation.ANIM_TYPE.FadeSpriteAlpha || animationTypes[i] == EZAnimation.ANIM_TYPE.FadeTextAlpha;
					foreach (GameObject go in Subjects())
						made.Add(FadeColor.Do(go, text, alpha, p.mode, p.color, colorEnd, interp, p.duration, p.delay, null, null));
					break;
			}
		}
		running = made;
		foreach (EZAnimation a in made)
			a.completedDelegate = anim => OnElementDone(anim, gen);
		CheckDone(gen);
	}

	List<GameObject> Subjects()
	{
		List<GameObject> all = new List<GameObject>();
		if (mainSubject != null)
			all.Add(mainSubject);
		if (subSubjects != null)
			foreach (GameObject go in subSubjects)
				if (go != null && !all.Contains(go))
					all.Add(go);
		return all;
	}

	void OnElementDone(EZAnimation anim, int gen)
	{
		if (gen != generation)
			return;
		CheckDone(gen);
	}

	void CheckDone(int gen)
	{
		if (!isRunning || gen != generation)
			return;
		if (running != null)
			foreach (EZAnimation a in running)
				if (a.Running)
					return;
		isRunning = false;
		running = null;
		if (onEnd != null)
			onEnd(this);
	}

	/// <summary>Stops the running elements where they are; the transition does not end.</summary>
	public void Halt()
	{
		generation++;
		if (running != null && isRunning)
			foreach (EZAnimation a in running)
				a.Stop();
		running = null;
		isRunning = false;
	}

	/// <summary>Jumps every running element to its end and ends the transition.</summary>
	public void End()
	{
		if (!isRunning)
			return;
		int gen = generation;
		if (running != null)
			foreach (EZAnimation a in running.ToArray())
				a.End();
		CheckDone(gen);
	}

	/// <summary>Stops the transition in a safe state: its elements at their end values, the transition ended.</summary>
	public void StopSafe()
	{
		End();
	}
}

/// <summary>The transitions of a panel, found by name.</summary>
[Serializable]
public class EZTransitionList
{
	public EZTransition[] list = new EZTransition[0];

	public EZTransitionList(EZTransition[] transitions)
	{
		list = transitions;
	}

	public EZTransition Find(string name)
	{
		if (list == null)
			return null;
		foreach (EZTransition t in list)
			if (t != null && t.name == name)
				return t;
		return null;
	}
}
