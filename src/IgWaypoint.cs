using UnityEngine;

/// <summary>
/// A mission goal on the map: a cell trigger whose marker is shown while it is active.
/// </summary>
[SaveGameSerialize]
public class IgWaypoint : IgCellTrigger
{
	/// <summary>
	/// The visible marker of the waypoint; shown only while the waypoint is active.
	/// </summary>
	[SerializeField, DoNotSerialize] GameObject marker;

	protected override void Awake()
	{
		base.Awake();
		ShowMarker(isActive);
	}

	protected override void OnActivate()
	{
		ShowMarker(true);
	}

	protected override void OnDeactivate()
	{
		ShowMarker(false);
	}

	void ShowMarker(bool show)
	{
		if (marker != null)
			marker.SetActive(show);
	}
}
