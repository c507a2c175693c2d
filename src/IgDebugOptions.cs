using UnityEngine;

/// <summary>
/// The developers' panel of the battle screen. The pause menu switches it on and off
/// (enableDebug); the battle screen lets it show only while nothing covers the battle (allowed).
/// </summary>
public class IgDebugOptions : MonoBehaviour
{
	public UIPanel panel;

	bool debug = false;
	bool show = true;
	bool panelIn = true;

	public bool enableDebug
	{
		get { return debug; }
		set { debug = value; UpdatePanel(); }
	}

	public bool allowed
	{
		get { return show; }
		set { show = value; UpdatePanel(); }
	}

	void Start()
	{
		UpdatePanel();
	}

	void UpdatePanel()
	{
		bool visible = debug && show;
		if (panel == null || visible == panelIn)
			return;

		panelIn = visible;
		if (visible)
			panel.BringIn();
		else
			panel.Dismiss();
	}
}
