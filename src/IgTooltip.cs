using UnityEngine;

/// <summary>
/// A short text shown next to a point of the battle scene, usually over a unit. The anchor
/// function gives that point in world space every frame, so the tooltip follows it; enemy
/// tooltips belong to a unit (GetOwner) and are reused for it.
/// </summary>
public class IgTooltip : MonoBehaviour
{
	public delegate Vector3 AnchorFn();

	public UIPanel panel;
	public SpriteText text;

	/// <summary>
	/// Shift from the anchor point, in the units of the combat interface.
	/// </summary>
	public Vector3 offset = Vector3.zero;
	public Color playerColor = Color.white;
	public Color enemyColor = Color.white;

	/// <summary>
	/// Seconds a tooltip stays; 0 keeps it until Hide.
	/// </summary>
	public float showTime = 3f;

	AnchorFn anchor;
	IgUnit owner;
	float hideTime;
	bool shown = false;

	public IgUnit GetOwner()
	{
		return owner;
	}

	public void Show(AnchorFn anchorFn, IgLocString strId, bool enemy, IgUnit unit)
	{
		anchor = anchorFn;
		owner = unit;

		if (text != null)
		{
			text.Text = strId != null ? strId.text : string.Empty;
			text.SetColor(enemy ? enemyColor : playerColor);
		}

		hideTime = showTime > 0 ? Time.time + showTime : float.MaxValue;
		UpdatePosition();

		shown = true;
		if (panel != null)
			panel.BringIn();
		else
			Util.SetActiveRecursivelySafe(gameObject, true);
	}

	public void Hide()
	{
		if (!shown)
			return;

		shown = false;
		if (panel != null)
			panel.Dismiss();
		else
			Util.SetActiveRecursivelySafe(gameObject, false);
	}

	void LateUpdate()
	{
		if (!shown)
			return;

		// A tooltip of a unit that is gone, or whose time is out, closes by itself.
		if (Time.time >= hideTime || (owner != null && !owner.alive))
		{
			Hide();
			return;
		}

		UpdatePosition();
	}

	void UpdatePosition()
	{
		if (anchor == null || !IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated || IgCamera.getCamera == null)
			return;

		IgCombatUI ui = IgSingletonMonoBehaviour<IgCombatUI>.i;
		Vector3 local = ui.WorldToUISpace(anchor(), offset.z) + new Vector3(offset.x, offset.y, 0);
		transform.position = ui.transform.TransformPoint(local);
	}
}
