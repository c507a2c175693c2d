/*
 * Wraps a toggle button that is created under the combat UI and follows a world locator on screen.
 * Its owner calls Update each frame, which moves the button and brings in or dismisses its panel
 * as the visibility conditions change. Taps reach onTap only while the button is shown. The toggle
 * state is set from outside, and the button is resized to its sprite's aspect ratio whenever that
 * state is applied.
 */
using System;
using UnityEngine;

internal class IgSwitchButton {
	private GameObject uiInstance;
	private UIStateToggleBtn toggle;
	private UIPanel panel;
	private bool visible;
	private AudioSource audioSource;

	private Action onTap;

	//API//
	public IgSwitchButton(GameObject uiPrefab, Action onTap) {
		this.onTap = onTap;
		uiInstance = Radical.AddChild(IgSingletonMonoBehaviour<IgCombatUI>.i.gameObject, uiPrefab.transform);
		toggle = uiInstance.GetComponentInChildren<UIStateToggleBtn>();
		toggle.AddInputDelegate(OnToggle);
		// Tapping doesn't flip the toggle itself; state changes only through SwitchState or when
		// Update shows the button.
		toggle.changeStateOnInvoke = false;
		panel = uiInstance.GetComponentInChildren<UIPanel>();
		audioSource = uiInstance.GetComponentInChildren<AudioSource>();
	}

	public void SwitchState(bool state) {
		toggle.SetToggleState(state ? 1 : 0);
		ButtonResize();
		RalreVoManager.PlayGUIAudioSource(audioSource);
	}

	public void Update(GameObject locator, bool visibleState, bool temporaryVisible, bool state) {
		if(Util.IsActiveSafe(toggle.gameObject) && IgCamera.getCamera != null && locator != null) {
			var newPos = IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace(locator.transform.position, uiInstance.transform.localPosition.z);
			uiInstance.transform.localPosition = newPos;
		}

		// Requires requested or temporary visibility, a locator, a camera, player control of the
		// combat side and no open unit info. It also requires an unpaused COMBAT state, which
		// temporaryVisible bypasses.
		bool uiOn = (visibleState || temporaryVisible) && locator != null && IgSingletonMonoBehaviour<IgCamera>.isInstantiated && IgCamera.getCamera != null && IgSingletonMonoBehaviour<IgCombat>.i.IsControledByPlayer(IgSingletonMonoBehaviour<IgCombat>.i.side) && ((IgSingletonMonoBehaviour<IgGame>.isInstantiated && !IgSingletonMonoBehaviour<IgGame>.i.isPaused && IgSingletonMonoBehaviour<IgGame>.i.gameState == IgGameState.COMBAT) || temporaryVisible) && IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated && !IgSingletonMonoBehaviour<IgCombatUI>.i.IsUnitInfoOpen();
		if(visible && !uiOn) {
			if(panel.animation != null) {
				panel.animation.Stop();
			}
			panel.Dismiss();
			visible = false;
		}
		else if(!visible && uiOn) {
			// The panel animation starts only after bring-in completes and is stopped on
			// dismissal.
			panel.onBroughtIn += delegate {
				if(panel.animation != null) {
					panel.animation.Play();
				}
			};
			panel.BringIn();
			toggle.SetToggleState(state ? 1 : 0);
			ButtonResize();
			visible = true;
		}
	}

	//Internal//
	private void OnToggle(ref POINTER_INFO ptr) {
		// Ignores input events that belong to other controls.
		if(ptr.pressObject != toggle) {
			return;
		}
		if(ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE) {
			if(visible && onTap != null) {
				onTap();
			}
		}
	}

	private void ButtonResize() {
		float w = 1;
		float h = 1;
		if(toggle.renderer != null && toggle.renderer.sharedMaterial != null && toggle.renderer.sharedMaterial.mainTexture != null) {
			w = toggle.renderer.sharedMaterial.mainTexture.width;
			h = toggle.renderer.sharedMaterial.mainTexture.height;
		}
		// Uses the current state's first sprite frame, in texture pixels, and keeps the width. For
		// example, uvs 0.25 by 0.5 of a 256x256 texture gives 128/64 = 2, so a button 100 wide
		// becomes 200 tall.
		float height = toggle.states[toggle.StateNum].spriteFrames[0].uvs.height * h;
		float width = toggle.states[toggle.StateNum].spriteFrames[0].uvs.width * w;
		float proportion = height / width;
		// A zero ratio would collapse the button, so the size is then left unchanged.
		if(!Mathf.Approximately(0, proportion)) {
			toggle.SetSize((int)toggle.width, (int)(toggle.width * proportion));
		}
	}
}
