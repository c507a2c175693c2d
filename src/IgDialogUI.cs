using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The dialog window of the battle: a character's portrait and name with a phrase, one phrase at a
/// time from a queue. A tap moves on to the next phrase. A phrase added with closeAfter closes the
/// window when it is tapped away and nothing follows; otherwise the window stays for what comes
/// next (until Clear). While the skip-all button is shown, pressing it drops every queued phrase and
/// isSkipAll stays set until the button is shown again or the dialog is cleared.
/// </summary>
public class IgDialogUI : IgSingletonMonoBehaviour<IgDialogUI>
{
	public UIPanel panel;
	public SpriteText nameText;
	public SpriteText phraseText;
	public IgAutoSetupIcon portrait;

	/// <summary>
	/// A control over the whole screen that takes the taps while a phrase is shown.
	/// </summary>
	public GameObject back;

	public UIPanel skipAllPanel;
	public RalreVoInputHelper skipAllButton;

	class PhraseEntry
	{
		public int id;
		public string character;
		public string text;
		public bool closeAfter;
	}

	public class WaitPhrase : CoroutineReturn
	{
		readonly IgDialogUI dialog;
		readonly int phraseId = -1;

		public WaitPhrase()
		{
		}

		public WaitPhrase(int id, IgDialogUI dialog)
		{
			phraseId = id;
			this.dialog = dialog;
		}

		/// <summary>
		/// Done once the phrase has left the queue (tapped away, skipped or cleared).
		/// </summary>
		public override bool finished
		{
			get { return dialog == null || !dialog.CheckPhrase(phraseId); }
		}
	}

	readonly LinkedList<PhraseEntry> phrasesQueue = new LinkedList<PhraseEntry>();
	PhraseEntry shownPhrase;
	bool windowShown = false;
	bool wasStarted = false;
	bool skipAllButtonShown = false;
	bool skipAllPanelIn = false;
	int idCounter = 0;

	public bool isSkipAll { get; private set; }

	public bool showSkipAllButton
	{
		get { return skipAllButtonShown; }
		set
		{
			if (value && !skipAllButtonShown)
				isSkipAll = false;

			skipAllButtonShown = value;
			UpdateSkipAllButton();
		}
	}

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (panel != null)
		{
			panel.AddInputDelegate(OnTap);
			panel.DismissImmediate();
		}

		if (back != null)
		{
			var control = back.GetComponent<ControlBase>();
			if (control != null)
				control.AddInputDelegate(OnTap);
			Util.SetActiveSafe(back, false);
		}

		if (skipAllButton != null)
			skipAllButton.Clicked = OnSkipAll;

		if (skipAllPanel != null)
			skipAllPanel.DismissImmediate();
	}

	public WaitPhrase AddPhrase(string character, string text, bool closeAfter)
	{
		if (!wasStarted)
			Start();

		var p = new PhraseEntry { id = ++idCounter, character = character, text = text, closeAfter = closeAfter };

		// Phrases added during a skip are dropped at once.
		if (!isSkipAll)
			phrasesQueue.AddLast(p);

		return new WaitPhrase(p.id, this);
	}

	public bool CheckPhrase(int id)
	{
		foreach (var p in phrasesQueue)
		{
			if (p.id == id)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Drops every phrase and closes the window.
	/// </summary>
	public void Clear()
	{
		phrasesQueue.Clear();
		shownPhrase = null;
		isSkipAll = false;
		CloseWindow();
	}

	void Update()
	{
		if (phrasesQueue.Count == 0)
			return;

		PhraseEntry head = phrasesQueue.First.Value;
		if (head != shownPhrase)
			ShowPhrase(head);
	}

	void ShowPhrase(PhraseEntry p)
	{
		shownPhrase = p;

		if (nameText != null)
			nameText.Text = IgSingletonClassic<IgLocalization>.i.GetString(IgUnit.GetNameTag(p.character));
		if (phraseText != null)
			phraseText.Text = p.text;
		if (portrait != null)
			portrait.SetupIcon(p.character);

		OpenWindow();
	}

	void OnTap(ref POINTER_INFO ptr)
	{
		if (ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
			return;

		Next();
	}

	/// <summary>
	/// Takes the shown phrase off the queue.
	/// </summary>
	void Next()
	{
		if (shownPhrase == null || phrasesQueue.Count == 0 || phrasesQueue.First.Value != shownPhrase)
			return;

		phrasesQueue.RemoveFirst();
		bool close = shownPhrase.closeAfter;
		shownPhrase = null;

		if (phrasesQueue.Count == 0 && close)
			CloseWindow();
	}

	void OnSkipAll()
	{
		if (!skipAllButtonShown)
			return;

		isSkipAll = true;
		phrasesQueue.Clear();
		shownPhrase = null;
		CloseWindow();
	}

	void OpenWindow()
	{
		if (windowShown)
			return;
		windowShown = true;

		Util.SetActiveSafe(back, true);
		if (panel != null)
			panel.BringIn();

		if (IgNotificationUI.isInstantiated)
			IgNotificationUI.i.Disable(this);

		UpdateSkipAllButton();
	}

	void CloseWindow()
	{
		if (!windowShown)
			return;
		windowShown = false;

		Util.SetActiveSafe(back, false);
		if (panel != null)
			panel.Dismiss();

		if (IgNotificationUI.isInstantiated)
			IgNotificationUI.i.Enable(this);

		UpdateSkipAllButton();
	}

	void UpdateSkipAllButton()
	{
		bool show = skipAllButtonShown && windowShown;
		if (skipAllPanel == null || show == skipAllPanelIn)
			return;

		skipAllPanelIn = show;
		if (show)
			skipAllPanel.BringIn();
		else
			skipAllPanel.Dismiss();
	}

	/// <summary>
	/// Makes every part of the window draw with the given camera and sets the window just in
	/// front of it.
	/// </summary>
	public void ReplaceCamera(Camera cam, float offset)
	{
		Component[] cmps = gameObject.GetComponentsInChildren(typeof(IUseCamera), true);
		if (cmps != null)
		{
			foreach (var c in cmps)
				(c as IUseCamera).SetCamera(cam);
		}

		Vector3 pos = transform.position;
		pos.z = cam.transform.position.z + offset;
		transform.position = pos;
	}
}
