using System;
using UnityEngine;

/// <summary>
/// The challenge points bar: points fill it in marks of markPoints; the old bar shows the points
/// before the mission, the new bar the points after it, and the text the points after it. Next
/// to it stands the gems reward of a mark. PlaySliderAnimation runs the new
/// bar and the count up from one total to the other.
/// </summary>
public class IgChallengeBarClass : MonoBehaviour
{
	/// <summary>Challenge points that make one mark.</summary>
	public int markPoints = 1000;

	SimpleSprite sliderNew;
	SimpleSprite sliderOld;
	SpriteText pointsText;
	IgAutoSetupIcon rewardIcon;
	SpriteText rewardText;
	float fullWidth;

	bool animating;
	float animFrom;
	float animTo;
	float animTime;
	float animDuration;
	Action onAnimationEnd;
	Func<bool> isPaused;

	public void SetBarElements(SimpleSprite _sliderNew, SimpleSprite _sliderOld, SpriteText _pointsText,
		IgAutoSetupIcon _rewardIcon, SpriteText _rewardText)
	{
		sliderNew = _sliderNew;
		sliderOld = _sliderOld;
		pointsText = _pointsText;
		rewardIcon = _rewardIcon;
		rewardText = _rewardText;

		SimpleSprite s = sliderNew != null ? sliderNew : sliderOld;
		if (s != null)
			fullWidth = s.width;

		SetReward();
	}

	void SetReward()
	{
		var marks = IgSingletonClassic<IgDatabase>.i.awardMarks;
		if (marks == null || marks.Count == 0)
		{
			if (rewardIcon != null)
				rewardIcon.SetupEmptyIcon();
			if (rewardText != null)
				rewardText.Text = string.Empty;
			return;
		}

		IgCurrencyConverter.Price price = IgCurrencyConverter.GetChallengeReward(marks[0]);
		if (rewardIcon != null)
			rewardIcon.SetupCurrencyIcon(price.curr);
		if (rewardText != null)
			rewardText.Text = price.price.ToString();
	}

	/// <summary>
	/// Shows the bar still, from the points before to the points after.
	/// </summary>
	public void ShowSlider(int from, int to)
	{
		StopAnimation();
		SetBar(sliderOld, from, to);
		SetBar(sliderNew, to, to);
		SetText(to);
	}

	public void PlaySliderAnimation(int from, int to, float duration, Action onEnd, Func<bool> paused)
	{
		StopAnimation();
		SetBar(sliderOld, from, to);
		SetBar(sliderNew, from, to);
		SetText(from);

		animFrom = from;
		animTo = to;
		animTime = 0f;
		animDuration = Mathf.Max(0.0001f, duration);
		onAnimationEnd = onEnd;
		isPaused = paused;
		animating = true;
	}

	/// <summary>
	/// Ends a running animation at its end values; its end action is not called.
	/// </summary>
	public void StopAnimation()
	{
		if (!animating)
			return;
		animating = false;
		onAnimationEnd = null;
		SetBar(sliderNew, (int)animTo, (int)animTo);
		SetText((int)animTo);
	}

	void Update()
	{
		if (!animating)
			return;
		if (isPaused != null && isPaused())
			return;

		animTime += IgUtils.RealTimeStep();
		float t = Mathf.Clamp01(animTime / animDuration);
		int value = Mathf.RoundToInt(Mathf.Lerp(animFrom, animTo, t));
		SetBar(sliderNew, value, (int)animTo);
		SetText(value);

		if (t < 1f)
			return;

		animating = false;
		Action a = onAnimationEnd;
		onAnimationEnd = null;
		if (a != null)
			a();
	}

	int InMark(int points, int markOf)
	{
		if (markPoints <= 0)
			return 0;
		// A bar whose end total closes a mark exactly is drawn full rather than empty.
		int mark = Mathf.Max(0, (markOf - 1) / markPoints);
		return Mathf.Clamp(points - mark * markPoints, 0, markPoints);
	}

	void SetBar(SimpleSprite bar, int points, int markOf)
	{
		if (bar == null || markPoints <= 0)
			return;
		bar.SetSize(fullWidth * InMark(points, markOf) / markPoints, bar.height);
	}

	void SetText(int points)
	{
		if (pointsText != null)
			pointsText.Text = points.ToString();
	}
}
