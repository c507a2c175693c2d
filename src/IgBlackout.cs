using UnityEngine;

/// <summary>
/// A full-screen black panel that mission scripts fade in and out around scene changes.
/// shown turns true once the panel has come in completely and false once it has gone.
/// </summary>
public class IgBlackout : IgSingletonMonoBehaviour<IgBlackout>
{
	public UIPanel panel;

	public bool shown { get; private set; }

	bool wasStarted = false;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (panel != null)
			panel.DismissImmediate();
	}

	public void Show()
	{
		if (!wasStarted)
			Start();

		if (panel == null)
		{
			shown = true;
			return;
		}

		panel.AllActionsToNull();
		panel.onBroughtIn += () => shown = true;
		panel.BringIn();
	}

	public void Hide()
	{
		if (!wasStarted)
			Start();

		// A panel that is out already has nothing to dismiss.
		if (panel == null || !panel.gameObject.activeInHierarchy)
		{
			shown = false;
			return;
		}

		panel.AllActionsToNull();
		panel.onDismissed += () => shown = false;
		panel.Dismiss();
	}
}
