using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// A side panel of the battle screen (the task panel, the counter panel) that slides out to show
/// news and slides back in by itself after pulledOutTime seconds, unless something holds
/// autoPullInDisabled. BringIn and Dismiss show and hide the whole panel; the battle screen can
/// also keep it out of sight for a while (hidden).
/// </summary>
public class IgPullOutPanel : MonoBehaviour
{
	public UIPanel panel;
	public SpriteText text;
	public IgAutoSetupIcon icons;

	/// <summary>
	/// The part that slides; the panel's own object when not set.
	/// </summary>
	public Transform slider;
	public Vector3 pulledInPosition;
	public Vector3 pulledOutPosition;
	public float slideTime = 0.3f;
	public float pulledOutTime = 4f;

	public Color textColor = Color.white;
	public Color warningTextColor = Color.red;

	[NonSerialized]
	public IgLocker autoPullInDisabled = new IgLocker();

	bool pullOut = false;
	float slide = 0;
	float pullInTime = 0;
	int pulseId = 0;
	bool shown = false;
	bool hiddenByScreen = false;
	bool panelIn = false;

	public bool isPulledOut
	{
		get { return pullOut && slide >= 1; }
	}

	void Awake()
	{
		if (slider == null)
			slider = transform;
	}

	void Start()
	{
		panelIn = true;
		UpdateVisibility();
	}

	/// <summary>
	/// Shows the panel (once nothing hides it).
	/// </summary>
	public void BringIn()
	{
		shown = true;
		UpdateVisibility();
	}

	public void Dismiss()
	{
		shown = false;
		UpdateVisibility();
	}

	/// <summary>
	/// Set by the battle screen while something covers the panel; the panel then stays out of
	/// sight even when shown.
	/// </summary>
	public bool hidden
	{
		get { return hiddenByScreen; }
		set { hiddenByScreen = value; UpdateVisibility(); }
	}

	void UpdateVisibility()
	{
		bool visible = shown && !hiddenByScreen;
		if (visible == panelIn)
			return;

		panelIn = visible;
		if (panel != null)
		{
			if (visible)
				panel.BringIn();
			else
				panel.Dismiss();
		}
		else
		{
			Util.SetActiveRecursivelySafe(gameObject, visible);
		}
	}

	public void PullOut(bool fastMode = false)
	{
		pullOut = true;
		pullInTime = Time.time + pulledOutTime;
		if (fastMode)
			SetSlide(1);
	}

	void Update()
	{
		if (pullOut && !autoPullInDisabled && Time.time >= pullInTime)
			pullOut = false;

		float goal = pullOut ? 1 : 0;
		if (slide != goal)
		{
			float step = slideTime > 0 ? Time.deltaTime / slideTime : 1;
			SetSlide(Mathf.MoveTowards(slide, goal, step));
		}
	}

	void SetSlide(float value)
	{
		slide = value;
		if (slider != null)
			slider.localPosition = Vector3.Lerp(pulledInPosition, pulledOutPosition, slide);
	}

	/// <summary>
	/// Swells the text to scale and back over time; at the peak onPeak is called (to put in the
	/// new value) and the text takes the warning colour when warning is set.
	/// </summary>
	public void PulseText(float time, float scale, Action onPeak, bool warning)
	{
		if (text == null)
		{
			if (onPeak != null)
				onPeak();
			return;
		}

		// A newer pulse takes over the text from one still running.
		StartCoroutine(PulseTextImpl(++pulseId, time, scale, onPeak, warning));
	}

	IEnumerator PulseTextImpl(int id, float time, float scale, Action onPeak, bool warning)
	{
		Transform t = text.transform;
		Vector3 baseScale = Vector3.one;
		float half = Mathf.Max(time * 0.5f, 0.0001f);

		for (float f = 0; f < half; f += Time.deltaTime)
		{
			t.localScale = baseScale * Mathf.Lerp(1, scale, f / half);
			yield return null;
			if (id != pulseId)
				yield break;
		}

		t.localScale = baseScale * scale;
		if (onPeak != null)
			onPeak();
		text.SetColor(warning ? warningTextColor : textColor);

		for (float f = 0; f < half; f += Time.deltaTime)
		{
			t.localScale = baseScale * Mathf.Lerp(scale, 1, f / half);
			yield return null;
			if (id != pulseId)
				yield break;
		}

		t.localScale = baseScale;
	}
}
