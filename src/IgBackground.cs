using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The dark screen behind dialogs. Each dialog shows it for itself (its owner, a component or an
/// object) with the action that a tap on the background runs; the background stands just behind
/// the owner shown last, and a tap goes to that owner. It goes away when the last owner hides it.
/// </summary>
public class IgBackground : IgSingletonMonoBehaviour<IgBackground>
{
	public UIPanel panel;
	public IgInvisibleControl tapArea;
	/// <summary>How far behind its owner the background stands.</summary>
	public float depthOffset = 1f;

	class Entry
	{
		public UnityEngine.Object owner;
		public Action onTap;
	}

	readonly List<Entry> entries = new List<Entry>();
	bool wasStarted;

	public bool isShown
	{
		get { return entries.Count > 0; }
	}

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (tapArea != null)
			tapArea.AddInputDelegate(OnTapInput);
		if (panel != null && entries.Count == 0)
			panel.DismissImmediate();
	}

	/// <summary>
	/// Shows the background behind owner; an owner already shown moves to the top. With fade off
	/// the background comes in at once.
	/// </summary>
	public void Show(UnityEngine.Object owner, Action onTap = null, bool fade = true)
	{
		Start();

		entries.RemoveAll(e => e.owner == owner);
		entries.Add(new Entry { owner = owner, onTap = onTap });

		PlaceBehind(owner);

		if (panel == null)
			return;
		if (fade)
			panel.BringIn();
		else
			panel.BringInImmediate();
	}

	public void Hide(UnityEngine.Object owner)
	{
		Start();

		if (entries.RemoveAll(e => e.owner == owner) == 0)
			return;

		if (entries.Count > 0)
		{
			PlaceBehind(entries[entries.Count - 1].owner);
			return;
		}

		if (panel != null)
			panel.Dismiss();
	}

	void PlaceBehind(UnityEngine.Object owner)
	{
		Transform t = null;
		if (owner is GameObject)
			t = ((GameObject)owner).transform;
		else if (owner is Component)
			t = ((Component)owner).transform;
		if (t == null)
			return;

		Vector3 pos = transform.position;
		pos.z = t.position.z + depthOffset;
		transform.position = pos;
	}

	void OnTapInput(ref POINTER_INFO ptr)
	{
		if (ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
			return;
		if (entries.Count == 0)
			return;

		Action a = entries[entries.Count - 1].onTap;
		if (a != null)
			a();
	}
}
