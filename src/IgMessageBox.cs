/*
 * Wraps a message box control as a singleton: Show stores the callbacks, brings in the panel and
 * shows only the buttons whose callbacks are non-null. The control calls OnYes, OnNo and OnOption
 * by the names set in Awake.
 */
using UnityEngine;
using System;

public class IgMessageBox : IgSingletonMonoBehaviour<IgMessageBox>
{
	public static readonly int YES = 1;
	public static readonly int NO  = 2;

	public IgMainMenu_Logic_SmallOkno mbox;
	public UIPanel                    panel;
	public bool                       isActive { get { return mbox.isActive; } }

    public void ShowMessageBoxYes([LocalizationTag("MessageBoxText")] IgLocalizationTag text, [LocalizationTag("MessageBoxHead")] IgLocalizationTag title, Action<bool> onYes)
	{
		Show(text, title, IgLocalizationTag.empty, onYes, null, null, false);
	}

	public void ShowMessageBoxYesNo([LocalizationTag("MessageBoxText")] IgLocalizationTag text, [LocalizationTag("MessageBoxHead")] IgLocalizationTag title, Action<bool> onYes, Action<bool> onNo)
	{
		Show(text, title, IgLocalizationTag.empty, onYes, onNo, null, false);
	}

	Action<bool> onYes;
	Action<bool> onNo;
	Action<bool> onOption;

	/// <summary>
	/// Each call replaces all three callbacks, so an earlier box's handlers are dropped.
	/// </summary>
	void Show(IgLocalizationTag text, IgLocalizationTag title, IgLocalizationTag option,
		Action<bool> onYes, Action<bool> onNo, Action<bool> onOption, bool optionValue)
	{
		this.onYes    = onYes;
		this.onNo     = onNo;
		this.onOption = onOption;
		panel.BringIn();
		mbox .StandartShow(onYes != null, onNo != null, onOption != null, title, text, option, optionValue);
	}

	public override bool Awake()
	{
		if(!base.Awake())
		{
			return false;
		}
	    // These strings must match the method names below, because the control invokes the methods
	    // by name.
	    mbox.scriptWithMethodToInvoke = this;
		mbox.methodYes                = "OnYes";
		mbox.methodNo                 = "OnNo";
		mbox.methodOption             = "OnOption";
        return true;
	}

	/// <summary>
	/// The panel is dismissed first, then the handler receives true.
	/// </summary>
	void OnYes()
	{
		panel.Dismiss();
		if(onYes != null)
		{
			onYes(true);
		}
	}

	void OnNo()
	{
		panel.Dismiss();
		if(onNo != null)
		{
			onNo(false);
		}
	}

	void OnOption(bool value)
	{
		if(onOption != null)
		{
			onOption(value);
		}
	}

	public void OnBringIn()
	{
		if(IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
		{
			// Registers OnNo as the background's handler, so the background action counts as No.
			IgSingletonMonoBehaviour<IgBackground>.i.Show(this, OnNo, false);
		}
	}

	public void OnDismiss()
	{
		if(IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgBackground>.i.Hide(this);
		}
	}
}
