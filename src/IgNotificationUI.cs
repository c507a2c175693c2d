using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The achievement notifications of the menus: achievements are queued with Add and brought in one
/// at a time, each for showTime seconds. Any owner can hold them back with Disable(owner) until it
/// calls Enable(owner); a notification already up finishes its time.
/// </summary>
public class IgNotificationUI : IgSingletonMonoBehaviour<IgNotificationUI>
{
	public UIPanel panel;
	public IgLocalized title;
	public IgLocalized description;
	public IgAutoSetupIcon icon;
	public float showTime = 3f;

	class Entry
	{
		public IgAchievementInfo info;
		public Action onShown;
	}

	readonly Queue<Entry> queue = new Queue<Entry>();
	readonly IgLocker disablers = new IgLocker();
	bool shows;
	float timer;
	bool wasStarted;

	/// <summary>
	/// True while a notification is on the screen.
	/// </summary>
	public bool isShows
	{
		get { return shows; }
	}

	/// <summary>
	/// True while no owner holds the notifications back.
	/// </summary>
	public bool isEnabled
	{
		get { return !disablers; }
	}

	/// <summary>
	/// True when no notification waits in the queue.
	/// </summary>
	public bool isEmpty
	{
		get { return queue.Count == 0; }
	}

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (panel != null && !shows)
			panel.DismissImmediate();
	}

	public void Add(IgAchievementInfo info, Action onShown)
	{
		if (info == null)
			return;
		queue.Enqueue(new Entry { info = info, onShown = onShown });
	}

	public void Disable(object owner)
	{
		disablers.Lock(owner);
	}

	public void Enable(object owner)
	{
		disablers.Unlock(owner);
	}

	void Update()
	{
		Start();

		if (shows)
		{
			timer += IgUtils.RealTimeStep();
			if (timer >= showTime)
			{
				shows = false;
				if (panel != null)
					panel.Dismiss();
			}
			return;
		}

		if (disablers || queue.Count == 0)
			return;

		Entry e = queue.Dequeue();
		if (title != null)
			title.Localize(e.info.name);
		if (description != null)
			description.Localize(e.info.description);
		if (icon != null)
			icon.SetupIcon(e.info.id);
		if (panel != null)
			panel.BringIn();

		shows = true;
		timer = 0f;

		if (e.onShown != null)
			e.onShown();
	}
}
