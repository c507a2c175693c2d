/*
 * Shows a yes/no dialog for missing coins or gems, or for a given localization tag. ShowMessage
 * sets the text and SetButton stores the callbacks, lays out the buttons, brings the panels in and
 * routes the back button to OnNo. Each answer runs its callback once, at once or after the panel
 * is dismissed, and then hides.
 */
using System;
using System.Collections;
using UnityEngine;

public partial class IgNoMoneyMessage : MonoBehaviour
{
	#region ==
	[LocalizationTag]
	IEnumerator LocalizationTags()
	{
		yield return new IgLocalizationTagInfo(new IgLocalizationTag(COINS_tag), message);
		yield return new IgLocalizationTagInfo(new IgLocalizationTag(GEMS_tag), message);
		
		yield return new IgLocalizationTagInfo(new IgLocalizationTag(COINS_BANK_tag), message);
		yield return new IgLocalizationTagInfo(new IgLocalizationTag(GEMS_BANK_tag), message);
	}
	#endregion
	
	public UIPanel parentPanel;
	public UIButton yesBtn;
	public UIButton noBtn;
	//== NGUI
	public IgFullscreenPanel blockPanel;
	//== <
	public IgLocalized message;
	/// <summary>
	/// Tag names read from the inspector and yielded by LocalizationTags, so these strings are the
	/// ones collected.
	/// </summary>
	public string COINS_tag;
	public string GEMS_tag;
	public string COINS_BANK_tag;
	public string GEMS_BANK_tag;
	
	Action onYes;
	Action onNo;
	/// <summary>
	/// X position of the no button when a yes callback is given; posCancel2 is used when there is
	/// none.
	/// </summary>
	public float posCancel1 = 57;
	public float posCancel2;

	bool isShow;
	public bool IsShow { get { return isShow; } }
	/// <summary>
	/// When set, the matching callback waits until the dialog panel is dismissed instead of running
	/// at once.
	/// </summary>
	bool waitYes = false;
	bool waitNo = false;

	bool wasStarted;

	private void Start() {
		if(wasStarted) return;
		wasStarted = true;

		yesBtn.AddInputDelegate(OnYesInput);
		noBtn.AddInputDelegate(OnNoInput);
		// Input on the full-screen block panel also counts as no.
		blockPanel.AddInputDelegate(OnNoInput);
		
		//== NGUI
		parentPanel.DismissImmediate();
		blockPanel.DismissImmediate();
		//== <
	}

	public void ShowMessage(IgCurrency curr, Action _onYes, bool _waitYes, Action _onNo, bool _waitNo) {
		if(!wasStarted) {
			Start();
		}

		waitYes = _waitYes;
		waitNo = _waitNo;

		isShow = true;
		SetLocalization(curr);
		//= NGUI
		SetButton(_onYes, _onNo);
	}
	
	public void ShowMessage(IgLocalizationTag currentTag, Action _onYes, bool _waitYes, Action _onNo, bool _waitNo) {
		if(!wasStarted) {
			Start();
		}

		waitYes = _waitYes;
		waitNo = _waitNo;

		isShow = true;
		SetLocalization(currentTag);
		//= NGUI
		SetButton(_onYes, _onNo);
	}
	
	/// <summary>
	/// Only Money and Gems pick a bank tag; any other currency leaves the message as it was.
	/// </summary>
	void SetLocalization(IgCurrency curr)
	{
		switch (curr)
		{
		case IgCurrency.Money:
			message.Localize(new IgLocalizationTag(COINS_BANK_tag));
			break;
		case IgCurrency.Gems:
			message.Localize(new IgLocalizationTag(GEMS_BANK_tag));
			break;
		}
	}
	
	void SetLocalization(IgLocalizationTag currentTag)
	{
		message.Localize(currentTag);
	}

	//= NGUI
	void SetButton(Action _onYes, Action _onNo) {
		onYes = _onYes;
		onNo = _onNo;
		
		// A null yes callback disables the yes button and moves the no button to posCancel2.
		Vector3 vec = noBtn.gameObject.transform.localPosition;
		if (onYes == null)
			vec.x = posCancel2;
		else
			vec.x = posCancel1;
		noBtn.gameObject.transform.localPosition = vec;
		RalreVoManager.SetEnableEZGUI(yesBtn.gameObject, onYes!=null);
		
		blockPanel.BringInImmediate();
		parentPanel.BringIn();
		IgSingletonMonoBehaviour<RalreVoManager>.i.OnPressBack += OnNo;
	}

	void OnYesInput(ref POINTER_INFO ptr) {
		if(ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || 
		   ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE) 
		{
			OnYes();
		}
	}

	/// <summary>
	/// The callback is cleared after it runs, so a later tap cannot run it again.
	/// </summary>
	void OnYes() {
		if(onYes != null) {
			if(waitYes) {
				parentPanel.onDismissed += () => {
					onYes();
					onYes = null;
				};
			} else {
				onYes();
				onYes = null;
			}
		}
		Hide();
	}

	void OnNoInput(ref POINTER_INFO ptr) {
		if(ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || 
		   ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE) 
		{
			OnNo();
		}
	}
	
	void OnNo() {
		if(onNo != null) {
			if(waitNo) {
				parentPanel.onDismissed += () => {
					onNo();
					onNo = null;
				};
			} else {
				onNo();
				onNo = null;
			}
		}
		Hide();
	}

	void OnDestroy()
	{
		if(IgSingletonMonoBehaviour<RalreVoManager>.isInstantiated && isShow)
		{
			IgSingletonMonoBehaviour<RalreVoManager>.i.OnPressBack -= OnNo;
		}
	}
	//== <
}
