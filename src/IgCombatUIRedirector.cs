/*
 * Forwards taps and releases on configured sprite controls to the combat UI. Awake wraps each
 * Redirect entry in an input delegate that optionally plays its click sound, then sends the method
 * name as a Unity message to IgCombatUI.instance.
 */
using UnityEngine;

public class IgCombatUIRedirector : MonoBehaviour
{
	[System.Serializable]
	public class Redirect
	{
		public AutoSpriteControlBase control;
		public string method;
		public RalreVoManager.CLICKS sound;
	}
	
	public Redirect[] redirects = new Redirect[0];
	
	void Awake()
	{
		foreach (var r in redirects)
		MakeRedirect(r);
	}
	
	void MakeRedirect(Redirect r)
	{
		EZInputDelegate eZInputDelegate =  delegate(ref POINTER_INFO p) {
			// Ignores events whose pointer was pressed on a different object than the one it is
			// now over.
			if(p.pressObject != p.targetObj)
				return;
			if(p.evt == POINTER_INFO.INPUT_EVENT.TAP ||
				 p.evt == POINTER_INFO.INPUT_EVENT.RELEASE)
			{
				if(r.sound != RalreVoManager.CLICKS.NONE && RalreVoManager.isInstantiated)
					RalreVoManager.instance.PlaySoundClick(r.sound);
				IgCombatUI.instance.SendMessage(r.method);
			}
		};
		// The is-test fails only for a null control, so an empty entry throws during Awake.
		if(r.control is AutoSpriteControlBase)
			r.control.AddInputDelegate(eZInputDelegate);
		else
			throw new System.Exception();
	}
}
