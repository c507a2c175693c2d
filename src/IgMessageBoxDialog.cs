/*
 * Shows a localized title, a message and one chosen button set, and routes yes and no clicks to
 * the caller's actions. Show picks the set through SetDialogButtons, which hides every set,
 * enables only the chosen one and wires OnYes and OnNo to it; the wrapper methods fix the title,
 * tags and set index. OnYes and OnNo start the dismiss, IntOnDismissed schedules OnDismissedImpl,
 * and that releases what Show registered and clears activated. The scroll list is cleared on every
 * Show and is filled afterwards by ShowInfoScroll or ShowInfoRegim.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Single modal message box. Calling Show while it is already open only replaces texts, buttons and
/// callbacks; while it is closing, Show also brings it back in. Pause, background and camera are
/// registered once per open and released in OnDismissedImpl.
/// </summary>
public class IgMessageBoxDialog : IgSingletonMonoBehaviour<IgMessageBoxDialog> {
	public UIPanel panel;
	public Camera cameraUI;
	/// <summary>
	/// Stays true through the dismiss animation and the 0.5 s wait after it.
	/// </summary>
	public bool IsShow { get { return activated; } }
	bool activated;
	bool dismissing;
	public IgLocalized text;
	Action onYes;
	Action onNo;
	/// <summary>
	/// When set, the next OnNo keeps the dialog open and resets the flag, so it covers a single
	/// click.
	/// </summary>
	public bool DoNotDismissOnNo;
	[Serializable]
	public class DialogButtons {
		public RalreVoInputHelper yesBtn;
		public RalreVoInputHelper noBtn;
		public IgLocalized yesText;
		public IgLocalized noText;
		public GameObject[] objects;
		public bool bigSize;
		public void Hide() {
			RalreVoManager.SetEnableEZGUI(yesBtn, false);
			RalreVoManager.SetEnableEZGUI(noBtn, false);
			RalreVoManager.SetEnableEZGUI(yesText, false);
			RalreVoManager.SetEnableEZGUI(noText, false);
			RalreVoManager.SetEnableEZGUI(objects, false);
		}
	}


	public DialogButtons[] dialogButons;
	public float listSizeSmall = 200f;
	public float listSizeBig = 300f;
	/// <summary>
	/// index selects the DialogButtons set, and an out-of-range value uses set 0. An empty or space
	/// yes or no tag leaves that button hidden.
	/// </summary>
	public void Show(IgLocalizationTag title, IgLocString tag, IgLocalizationTag yesTag, IgLocalizationTag noTag, Action _onYes, Action _onNo, bool backIsYes, int index) {
		bool wasActivated = activated;
		activated = true;
		onYes = _onYes;
		onNo = _onNo;
		if (!wasActivated) {
			if (IgGame.isInstantiated) {
				IgGame.i.pause += this;
			}
			panel.onBringIn += IntOnBringIn;
			panel.BringIn();
			if (IgBackground.isInstantiated) {
				IgBackground.instance.Show(this);
			}
			
		}
		// Reopening during a close removes the dismissed handler so no new cleanup is scheduled,
		// cancels any cleanup already scheduled and brings the panel back in.
		if (wasActivated && dismissing) {
			panel.onDismissed -= IntOnDismissed;
			CancelInvoke("OnDismissedImpl");
			panel.BringIn();
			dismissing = false;
		}
		SetDialogButtons(index, yesTag, noTag, backIsYes);
		SetTitle(title);
		// An empty tag or the space tag gives localized space in place of text.
		if (string.IsNullOrEmpty(tag.text) || tag.text == IgLocalizationTag.space.tag) {
			text.LocalizeSpace();
		} else {
			text.SetText(tag.text);
		}
	}

	public void ShowInfoScroll(IgLocalizationTag title, IgLocalizationTag yesTag, Action onYes, List<UIListItemContainer> item) {
		// Items are added after Show has cleared the list, so they replace any earlier content.
		Show(title, new IgLocString(IgLocalizationTag.space), yesTag, IgLocalizationTag.space, onYes, null, true, 1);
		if (item != null) {
			for (int i = 0; i < item.Count; i++) {
				scrollList.AddItem(item[i]);
			}
		}
	}
	
	public void ShowTutorial(IgLocString tag, Action _onYes, Action _onNo) {
		Show(IgLocalizationTag.space ,tag, IgLocTag.GUI_MSB_SKIP, IgLocTag.GUI_MSB_TRAIN, _onYes, _onNo, false, 0);
	}

	public void ShowYesNo(IgLocString tag, Action _onYes, Action _onNo) {
		// The tags and actions are swapped: the yes button carries the no label and runs _onNo,
		// the no button runs _onYes, and since the back key is bound to the yes button it runs
		// _onNo.
		Show(IgLocalizationTag.space, tag, IgLocTag.GUI_DIALOG_NO, IgLocTag.GUI_DIALOG_YES, _onNo, _onYes, true, 0);
	}

	public void ShowInfoRegim(Action _onYes, string[] ids) {
		Show(IgLocTag.GUI_INFORM_UPD, new IgLocString(IgLocalizationTag.space), IgLocTag.GUI_CONTINUE, IgLocTag._TECHNICAL_SPACE, _onYes, null, true, 1);
		// For each known id, every container of the matching entry is copied under this object,
		// set to render with cameraUI and added to the list; unknown ids are skipped.
		foreach (string id in ids) {
			var index = Array.FindIndex(informations, obj => obj.id == id);
			if (index != -1) {
				for (int i = 0; i < informations[index].conts.Length; i++) {
					GameObject obj = Radical.AddChild(gameObject, informations[index].conts[i].gameObject.transform);
					RalreVoManager.SetRenderCamera(obj, cameraUI);
					scrollList.AddItem(obj);
				}
			}
		}
	}

	public void OnYes() {
		ClearBackButton();
		panel.onDismissed += IntOnDismissed;
		// The dismiss starts before the callback, so the callback can call Show to reopen. The
		// self check keeps an onYes set by that Show from being cleared; OnNo uses the same check.
		panel.Dismiss();
		dismissing = true;
		if (onYes != null) {
			var self = onYes;
			onYes();
			if (self == onYes) {
				onYes = null;
			}
		}
	}

	private void ClearBackButton() {
		for (int i = 0; i < dialogButons.Length; i++) {
			if ((dialogButons[i].yesBtn == null))
				continue;
			dialogButons[i].yesBtn.SetBackButton(false);
		}
	}

	public void OnNo() {
		ClearBackButton();
		if (!DoNotDismissOnNo) {
			panel.onDismissed += IntOnDismissed;
			panel.Dismiss();
			dismissing = true;
		} else {
			DoNotDismissOnNo = false;
		}
		if (onNo != null) {
			var self = onNo;
			onNo();
			if (self == onNo) {
				onNo = null;
			}
		}
	}

	void IntOnBringIn() {
		// Registers cameraUI on bring-in; OnDismissedImpl removes both registrations.
		UIManager.instance.AddCamera(cameraUI, cameraUI.cullingMask, float.PositiveInfinity, 0);
		UIManager.instance.AddExplicitCamera(cameraUI);
		RalreVoManager.SetRenderCamera(gameObject, cameraUI);
	}

	void IntOnDismissed() {
		// Cleanup waits 0.5 s after the dismiss animation. activated stays true until then, so a
		// Show in that window skips re-registration and cancels the cleanup.
		Invoke("OnDismissedImpl", 0.5f);
	}

	void OnDismissedImpl() {
		if (IgBackground.isInstantiated) {
			IgBackground.instance.Hide(this);
		}
		if (IgGame.isInstantiated) {
			IgGame.i.pause -= this;
		}
		UIManager.instance.RemoveExplicitCamera(cameraUI);
		UIManager.instance.RemoveCamera(cameraUI);
		activated = false;
		dismissing = false;
	}

	/// <summary>
	/// Clears the click actions and back binding of every set and hides it, collecting only the
	/// chosen set's visible parts into objects so they are enabled together.
	/// </summary>
	void SetDialogButtons(int ind, IgLocalizationTag yt, IgLocalizationTag nt, bool backIsYes) {
		if (ind < 0 || ind >= dialogButons.Length) {
			ind = 0;
		}
		GameObject[] objects = null;
		for (int i = 0; i < dialogButons.Length; i++) {
			if (dialogButons[i].yesBtn != null) {
				dialogButons[i].yesBtn.SetClickedAction(null);
				dialogButons[i].yesBtn.SetBackButton(false);
			}
			if (dialogButons[i].noBtn != null) {
				dialogButons[i].noBtn.SetClickedAction(null);
			}
			if (i == ind && !yt.EmptyOrSpace()) {
				IgUtils.ArrayAppend(ref objects, dialogButons[i].yesBtn.gameObject);
				IgUtils.ArrayAppend(ref objects, dialogButons[i].yesText.gameObject);
			}
			if (i == ind && !nt.EmptyOrSpace()) {
				IgUtils.ArrayAppend(ref objects, dialogButons[i].noBtn.gameObject);
				IgUtils.ArrayAppend(ref objects, dialogButons[i].noText.gameObject);
			}
			if (i == ind) {
				IgUtils.ArrayAppend(ref objects, dialogButons[i].objects);
			}
			dialogButons[i].Hide();
		}
		RalreVoManager.SetEnableEZGUI(objects, true, true);
		if (dialogButons[ind].yesText != null) {
			dialogButons[ind].yesText.Localize(yt);
		}
		if (dialogButons[ind].noText != null) {
			dialogButons[ind].noText.Localize(nt);
		}
		if (dialogButons[ind].yesBtn != null) {
			dialogButons[ind].yesBtn.SetClickedAction(OnYes);
			dialogButons[ind].yesBtn.SetBackButton(true);
		}
		if (dialogButons[ind].noBtn != null) {
			dialogButons[ind].noBtn.SetClickedAction(OnNo);
		}
		scrollList.ClearList(true);
		// Only the height changes: 300 for a bigSize set and 200 otherwise, with the default
		// sizes.
		listSprite.SetSize(listSprite.width, dialogButons[ind].bigSize ? listSizeBig : listSizeSmall);
	}

	[Serializable]
	public class Information {
		public string id;
		public UIListItemContainer[] conts;
	}
	public Sprite listSprite;
	public Information[] informations;
	public UIScrollList scrollList;

	void SetTitle(IgLocalizationTag titlTag) {
		informationTitle.Localize(titlTag);
		// nonTitleObject is enabled only when the title is empty or space.
		RalreVoManager.SetEnableEZGUI(nonTitleObject, titlTag.EmptyOrSpace());
	}
	
	public IgLocalized informationTitle;
	public GameObject nonTitleObject;
}
