/*
 * Shows a modal cloud-save dialog, pauses the game while it is open and runs the callback for
 * whichever button is pressed. Show, ShowDeny and ShowError each set activated, store the
 * callbacks, hook IntOnBringIn and bring in the panel. OnRestore and OnReplace dismiss the panel
 * and pass the stored action to IgApp.i.InvokeAction. Half a second after dismissal,
 * OnDismissedImpl unpauses the game, removes the UI camera and clears activated.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class IgCloudRestoreDialog : IgSingletonMonoBehaviour<IgCloudRestoreDialog>
{
public	UIPanel				panel;
public	Camera				cameraUI;
public	IgLocalized			text;

private	bool				activated	= false;

public			bool		IsActivated		{ get { return activated; } }


/// <summary>
/// True only when the singleton and its panel and text exist, the panel is neither transitioning
/// nor active, no dialog is pending and no loading UI is showing.
/// </summary>
public static	bool		isAvailable	{
					get {
						if (!isInstantiated)							return false;
						if (i.panel == null)							return false;
						if (i.text == null)								return false;

						if (i.panel.IsTransitioning)					return false;
						if (Util.IsActiveSafe(i.panel.gameObject))		return false;
						if (i.activated)								return false;

						if (IgLoadingUI.isInstantiated && IgLoadingUI.i.isActive)	return false;

						return true;
					}
				}

public	IgLocalized			onRestoreText;
public	IgLocalized			onReplaceText;

public	GameObject			onRestoreObject;
public	GameObject			onReplaceObject;

private	System.Action		onRestore;
private	System.Action		onReplace;



/// <summary>
/// Both buttons are shown here; onRestore and onReplace map one-to-one to OnRestore and OnReplace.
/// </summary>
public void Show(IgLocalizationTag text, System.Action onRestore, System.Action onReplace)
{
	activated = true;

	this.text.Localize(text);
	
	this.onRestore	= onRestore;
	this.onReplace	= onReplace;

	if(IgGame.isInstantiated)
		IgGame.i.pause += this;
		
	panel.onBringIn += IntOnBringIn;
	panel.BringIn();
	
	onRestoreText.Localize(IgLocTag.GUI_RESTORE_FROM_CLOUD);
	Util.SetActiveRecursivelySafe(onRestoreObject, true);
	
	onReplaceText.Localize(IgLocTag.GUI_CLOUD_REPLACE);
	Util.SetActiveRecursivelySafe(onReplaceObject, true);

	if(RalreVoManager.isInstantiated)
		RalreVoManager.instance.PlaySoundClick(RalreVoManager.CLICKS.CLICK3);
}



public void ShowDeny(System.Action onOK)
{
	activated = true;

	text.Localize(IgLocTag.GUI_SYNC_ICLOUD_DENY);
	
	this.onRestore	= onOK;
	// With onReplace null and its button hidden, only the Continue button can run onOK, through
	// OnRestore.
	this.onReplace	= null;

	if(IgGame.isInstantiated)
		IgGame.i.pause += this;
		
	panel.onBringIn += IntOnBringIn;
	panel.BringIn();
	
	onRestoreText.Localize(IgLocTag.GUI_CONTINUE);
	Util.SetActiveRecursivelySafe(onRestoreObject, true);
	
	Util.SetActiveRecursivelySafe(onReplaceObject, false);

	if(RalreVoManager.isInstantiated)
		RalreVoManager.instance.PlaySoundClick(RalreVoManager.CLICKS.CLICK3);
}



public void ShowError(System.Action onOK)
{
	activated = true;

	text.Localize(IgLocTag.GUI_ERORR_GAME_DATA);
	
	this.onRestore	= onOK;
	this.onReplace	= null;

	if(IgGame.isInstantiated)
		IgGame.i.pause += this;
		
	panel.onBringIn += IntOnBringIn;
	panel.BringIn();
	
	onRestoreText.Localize(IgLocTag.GUI_CONTINUE);
	Util.SetActiveRecursivelySafe(onRestoreObject, true);
	
	Util.SetActiveRecursivelySafe(onReplaceObject, false);

	if(RalreVoManager.isInstantiated)
		RalreVoManager.instance.PlaySoundClick(RalreVoManager.CLICKS.CLICK3);
}



public void OnRestore()
{
	panel.onDismissed	+= IntOnDismissed;
	panel.Dismiss();
	
	// Cleared after it runs, so a repeated press dismisses again but does not rerun the action.
	if(onRestore != null)
	{
		IgApp.i.InvokeAction(onRestore);
		
		onRestore = null;
	}
}
	
	

public void OnReplace()
{
	panel.onDismissed	+= IntOnDismissed;
	panel.Dismiss();

	if(onReplace != null)
	{
		IgApp.i.InvokeAction(onReplace);
		
		onReplace = null;
	}
}
	
	

void IntOnBringIn()
{
	// The camera is registered only once the panel has arrived and is removed again in
	// OnDismissedImpl.
	UIManager.instance.AddCamera(cameraUI, cameraUI.cullingMask, System.Single.PositiveInfinity, 0);
	UIManager.instance.AddExplicitCamera(cameraUI);
}



void IntOnDismissed()
{
	// Invoke looks the method up by name, so renaming OnDismissedImpl silently breaks the delayed
	// cleanup.
	Invoke("OnDismissedImpl", 0.5f);
}



void OnDismissedImpl()
{
	if(IgGame.isInstantiated)
		IgGame.i.pause -= this;

	UIManager.instance.RemoveExplicitCamera(cameraUI);
	UIManager.instance.RemoveCamera(cameraUI);
	
	// Until this point isAvailable stays false, which blocks a new dialog during the 0.5 s delay.
	activated	= false;
}
	
	

/// <summary>
/// Pairs the text component with the two sync tags it can show.
/// </summary>
[LocalizationTag]
IEnumerator LocalizationTags()
{
	yield return new IgLocalizationTagInfo(IgLocTag.GUI_SYNC_ICLOUD,		new Component[] { text });
	yield return new IgLocalizationTagInfo(IgLocTag.GUI_SYNC_ICLOUD_ABORT,	new Component[] { text });
}
}
