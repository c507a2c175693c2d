using UnityEngine;

public static class IgUIUtils
{
	/// <summary>
	/// Converts bounds to screen space
	/// </summary>
	/// <returns>bounds in screen space</returns>
	public static Rect WorldBoundsToScreen( Bounds b, Camera cam )
	{
		// Each corner is projected on its own, so with a rotated camera min may end up above max
		// and the rect can have negative size.
		b.min = cam.WorldToScreenPoint( b.min );
		b.max = cam.WorldToScreenPoint( b.max );

		return Rect.MinMaxRect( b.min.x, b.min.y, b.max.x, b.max.y );
	}

	/// <summary>
	/// Calculates bouds of list of components (renderers), and then converts it to screen space
	/// </summary>
	/// <returns>combined bounds in screen space</returns>
	public static Rect ScreenBounds( Component[] components, Camera cam )
	{
		// Stays null until the first renderer is found, so an empty list or one with no renderers
		// yields a zero rect instead of bounds around the origin.
		Bounds? b = null;

		//	take each component, and encapsulate it's bounds
		foreach (var c in components)
		{
			//	can be non-renderable
			if (c.renderer != null)
			{
				if (b == null)
					b = c.gameObject.renderer.bounds;
				else
				{
					Bounds combined = b.Value;
					combined.Encapsulate( c.gameObject.renderer.bounds );
					b = combined;
				}
			}
		}

		return b != null ? WorldBoundsToScreen( b.Value, cam ) : new Rect(0,0,0,0);
	}

	/// <summary>
	/// This function should be called when items are dynamically attached to camera
	/// It starts all sprites so they have valid size.
	/// If you don't call it, in frame when you attach things to camera - they will be rendered with 0 size
	/// </summary>
	public static void StartSprites( GameObject obj, Camera cam )
	{
		//	start all spriteroots
		foreach (var i in obj.GetComponents<SpriteRoot>())
		{
			i.RenderCamera = cam;
			i.Start();
		}

		//	start all spritetexts
		foreach (var i in obj.GetComponents<SpriteText>())
		{
			i.RenderCamera = cam;
			i.Start();
		}

		//	start all screenplacements
		foreach (var i in obj.GetComponents<EZScreenPlacement>())
		{
			i.RenderCamera = cam;
			i.Start();
			i.PositionOnScreenRecursively();
		}

		//	...and children
		int count = obj.transform.GetChildCount();
		for (int i = 0; i < count; i++)
			StartSprites( obj.transform.GetChild( i ).gameObject, cam );
	}
}
