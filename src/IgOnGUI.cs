/*
 * An auto-created persistent singleton that forwards Unity's OnGUI to registered delegates. Its
 * GameObject stays inactive while no handler is registered, so OnGUI only runs when something is
 * listening.
 */
using UnityEngine;

public class IgOnGUI : IgSingletonMonoBehaviourAuto<IgOnGUI> {
	public delegate void OnGUIDelegate();

	private event OnGUIDelegate onGUI;

	public override bool Awake() {
		if (!base.Awake()) {
			return false;
		}

		Util.SetActiveSafe(gameObject, false);
		Util.DontDestroyOnLoad(gameObject);

		return true;
	}

	public void Add(OnGUIDelegate e) {
		onGUI += e;

		if (!IsEmpty() && !Util.IsActiveSafe(gameObject)) {
			Util.SetActiveSafe(gameObject, true);
		}
	}

	public void Del(OnGUIDelegate e) {
		onGUI -= e;

		if (IsEmpty() && Util.IsActiveSafe(gameObject)) {
			Util.SetActiveSafe(gameObject, false);
		}
	}

	/// <summary>
	/// Toggles registration through a caller-held flag. The flag must match the real state, or the
	/// wrong action runs.
	/// </summary>
	public void Switch(ref bool show, OnGUIDelegate e) {
		if (!show) {
			Add(e);
			show = true;
		} else {
			Del(e);
			show = false;
		}
	}

	/// <summary>
	/// An event emptied by -= becomes null, and that is handled like an empty invocation list.
	/// </summary>
	bool IsEmpty() {
		if (onGUI == null) {
			return true;
		}

		System.Delegate[] invocationList = onGUI.GetInvocationList();

		return invocationList == null || invocationList.Length == 0;
	}

	void OnGUI() {
		if (onGUI != null) {
			onGUI();
		}
	}
}
