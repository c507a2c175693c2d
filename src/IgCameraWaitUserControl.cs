/*
 * Finishes as soon as the user zooms or pans, whichever the flags select; the default selects
 * both.
 */
using UnityEngine;

public class IgCameraWaitUserControl : IgCameraTask
{
	public enum When
	{
		ON_ZOOM = 1,
		ON_PAN = 2,
		/// <summary>
		/// Bit flags, so the When values can be combined and tested with &amp;.
		/// </summary>
		ON_ALL = ON_ZOOM | ON_PAN,
	}
	
	private When when;
	
	public IgCameraWaitUserControl()
	{
		when = When.ON_ALL;
	}
	
	public IgCameraWaitUserControl(When when)
	{
		this.when = when;
	}
	
	public override void OnZoom(float amount)
	{
		if ((when & When.ON_ZOOM) != 0)
		{
			Finish();
		}
	}
	
	/// <summary>
	/// A pan start alone does not finish the task; the first pan move does.
	/// </summary>
	public override void OnPanStart(Vector2 pt)
	{
	}
	
	public override void OnPanMove(Vector2 pt)
	{
		if ((when & When.ON_PAN) != 0)
		{
			Finish();
		}
	}
}
