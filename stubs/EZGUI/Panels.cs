// Replaces the outside GUI controls library (EZ GUI): panels (UIPanelBase, UIPanel) and the show modes of the
// panel manager. A panel is brought in and dismissed with one of its four transitions, which runs over frame
// time on the panel's object and the objects under it (see EZTransition). Bringing in activates the panel's
// objects at the start; dismissing deactivates them at the end. When a transition ends, the panel calls once the
// handlers waiting for it (onBringIn and onBroughtIn, or onDismissed) and the temporary transition delegates,
// and forgets them; a transition that another one interrupts calls nothing, so its handlers wait for the next.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIPanelManager : MonoBehaviour
{
	public enum SHOW_MODE
	{
		BringInForward,
		BringInBack,
		DismissForward,
		DismissBack
	}
}

public class UIPanelBase : MonoBehaviour, IUIObject
{
	public delegate void TransitionCompleteDelegate(UIPanelBase panel, EZTransition transition);

	/// <summary>The transition names, in the order of UIPanelManager.SHOW_MODE.</summary>
	static readonly string[] transitionNames = { "Bring In Forward", "Bring In Back", "Dismiss Forward", "Dismiss Back" };

	/// <summary>Seconds a panel's transitions take unless set otherwise.</summary>
	const float defaultDuration = 0.5f;

	public EZTransitionList transitions = DefaultTransitions();
	/// <summary>When set, dismissing a panel whose object is inactive does nothing (it is out already).</summary>
	public bool CheckActive = true;
	/// <summary>Objects outside the panel that its transitions also fade.</summary>
	[SerializeField] List<GameObject> extraSubjects = new List<GameObject>();

	[NonSerialized] public Action onBringIn;
	[NonSerialized] public Action onBroughtIn;
	[NonSerialized] public Action onDismissed;
	[NonSerialized] public UIPanelManager.SHOW_MODE prevMode = UIPanelManager.SHOW_MODE.DismissForward;

	[NonSerialized] TransitionCompleteDelegate tempTransCompleteDel;
	[NonSerialized] EZTransition prevTransition;
	[NonSerialized] List<GameObject> removedChildren = new List<GameObject>();
	[NonSerialized] EZInputDelegate inputDelegate;
	[NonSerialized] EZValueChangedDelegate changeDelegate;
	[NonSerialized] bool disabled;

	static EZTransitionList DefaultTransitions()
	{
		EZTransition[] list = new EZTransition[transitionNames.Length];
		for (int i = 0; i < list.Length; i++)
		{
			EZTransition t = new EZTransition(transitionNames[i]);
			bool bringIn = i < 2;
			AnimParams sprite = t.AddElement(EZAnimation.ANIM_TYPE.FadeSpriteAlpha);
			AnimParams text = t.AddElement(EZAnimation.ANIM_TYPE.FadeTextAlpha);
			foreach (AnimParams p in new[] { sprite, text })
			{
				p.duration = defaultDuration;
				p.mode = bringIn ? EZAnimation.ANIM_MODE.FromTo : EZAnimation.ANIM_MODE.To;
				p.color = new Color(1f, 1f, 1f, 0f);
				p.color2 = new Color(1f, 1f, 1f, 1f);
			}
			list[i] = t;
		}
		return new EZTransitionList(list);
	}

	public EZTransitionList Transitions
	{
		get { return transitions; }
	}

	/// <summary>True while a transition of the panel runs.</summary>
	public bool IsTransitioning
	{
		get { return prevTransition != null && prevTransition.IsRunning(); }
	}

	public EZTransition GetTransition(UIPanelManager.SHOW_MODE mode)
	{
		return transitions == null ? null : transitions.Find(transitionNames[(int)mode]);
	}

	static bool IsBringIn(UIPanelManager.SHOW_MODE mode)
	{
		return mode == UIPanelManager.SHOW_MODE.BringInForward || mode == UIPanelManager.SHOW_MODE.BringInBack;
	}

	public virtual void BringIn()
	{
		StartTransition(UIPanelManager.SHOW_MODE.BringInForward);
	}

	public virtual void Dismiss()
	{
		StartTransition(UIPanelManager.SHOW_MODE.DismissForward);
	}

	public virtual void BringInImmediate()
	{
		EZTransition t = StartTransition(UIPanelManager.SHOW_MODE.BringInForward);
		if (t != null && t == prevTransition)
			t.End();
	}

	public virtual void DismissImmediate()
	{
		EZTransition t = StartTransition(UIPanelManager.SHOW_MODE.DismissForward);
		if (t != null && t == prevTransition)
			t.End();
	}

	/// <summary>Starts the transition of the mode and returns it (null when nothing was started).</summary>
	protected EZTransition StartTransition(UIPanelManager.SHOW_MODE mode)
	{
		bool bringIn = IsBringIn(mode);
		if (!bringIn && CheckActive && !gameObject.activeInHierarchy)
			return null;

		if (prevTransition != null)
			prevTransition.Halt();

		prevMode = mode;
		// A dismissed panel's objects were all deactivated; a panel still shown keeps them as they are.
		if (bringIn && !gameObject.activeSelf)
			gameObject.SetActiveRecursively(true);

		EZTransition t = GetTransition(mode);
		prevTransition = t;
		if (t == null)
		{
			Completed(null, mode);
			return null;
		}
		t.SetSubjects(gameObject, Subjects());
		t.onEnd = ended => { if (ended == prevTransition) Completed(ended, mode); };
		t.Start();
		return t;
	}

	/// <summary>The objects under the panel (not those under a panel inside it), less removed ones, plus the added subjects.</summary>
	List<GameObject> Subjects()
	{
		List<GameObject> result = new List<GameObject>();
		foreach (Transform child in transform)
			Collect(child, result);
		foreach (GameObject go in extraSubjects)
		{
			if (go == null)
				continue;
			if (!result.Contains(go))
				result.Add(go);
			foreach (Transform child in go.transform)
				Collect(child, result);
		}
		return result;
	}

	void Collect(Transform t, List<GameObject> into)
	{
		if (t.GetComponent<UIPanelBase>() != null || removedChildren.Contains(t.gameObject))
			return;
		if (!into.Contains(t.gameObject))
			into.Add(t.gameObject);
		foreach (Transform child in t)
			Collect(child, into);
	}

	void Completed(EZTransition t, UIPanelManager.SHOW_MODE mode)
	{
		if (this == null)
			return;
		if (IsBringIn(mode))
		{
			Fire(ref onBringIn);
			Fire(ref onBroughtIn);
		}
		else
		{
			if (gameObject != null)
				gameObject.SetActiveRecursively(false);
			Fire(ref onDismissed);
		}
		TransitionCompleteDelegate temp = tempTransCompleteDel;
		tempTransCompleteDel = null;
		if (temp != null)
			temp(this, t);
	}

	static void Fire(ref Action handlers)
	{
		Action h = handlers;
		handlers = null;
		if (h != null)
			h();
	}

	/// <summary>Ends a running transition at its end values, as if it had run its course.</summary>
	public void StopSafeTransition()
	{
		if (prevTransition != null)
			prevTransition.StopSafe();
	}

	/// <summary>Sets how long every element of every transition of the panel takes.</summary>
	public void SetDuration(float duration)
	{
		if (transitions == null || transitions.list == null)
			return;
		foreach (EZTransition t in transitions.list)
			if (t != null && t.animParams != null)
				foreach (AnimParams p in t.animParams)
					if (p != null)
						p.duration = duration;
	}

	/// <summary>Adds an object (and the objects under it) to the ones the transitions fade.</summary>
	public void AddSubjects(GameObject go)
	{
		if (go != null && !extraSubjects.Contains(go))
			extraSubjects.Add(go);
	}

	/// <summary>Leaves an object under the panel out of its transitions until the children are scanned again.</summary>
	public void RemoveChild(GameObject go)
	{
		if (go == null)
			return;
		extraSubjects.Remove(go);
		if (!removedChildren.Contains(go))
			removedChildren.Add(go);
	}

	/// <summary>Takes every object under the panel into its transitions again.</summary>
	public void ScanChildren(bool includeInactive)
	{
		removedChildren.Clear();
	}

	/// <summary>Forgets every handler waiting for a transition to end.</summary>
	public void AllActionsToNull()
	{
		onBringIn = null;
		onBroughtIn = null;
		onDismissed = null;
		tempTransCompleteDel = null;
	}

	/// <summary>Calls the delegate once, when the next transition of the panel ends.</summary>
	public void AddTempTransitionDelegate(TransitionCompleteDelegate del)
	{
		tempTransCompleteDel += del;
	}

	// ---- IUIObject: a panel takes the input of the controls in it ----

	public bool controlIsEnabled
	{
		get { return !disabled; }
		set { disabled = !value; }
	}

	public void OnInput(POINTER_INFO ptr)
	{
		if (disabled)
			return;
		EZInput.Deliver(this, inputDelegate, ref ptr);
	}

	public void AddInputDelegate(EZInputDelegate del) { inputDelegate += del; }
	public void RemoveInputDelegate(EZInputDelegate del) { inputDelegate -= del; }
	public void AddValueChangedDelegate(EZValueChangedDelegate del) { changeDelegate += del; }
	public void RemoveValueChangedDelegate(EZValueChangedDelegate del) { changeDelegate -= del; }
}

public class UIPanel : UIPanelBase
{
}
