/*
 * Floating text that shows a string at a world point, plays the object's animation and then
 * destroys itself when the clip ends, or after 3 seconds if there is no animation. Each LateUpdate
 * copies the animated alpha into the text colour. It then places the text at the point, shifted by
 * offset along camera-right and along a horizontal axis perpendicular to it.
 */
using UnityEngine;

[ExecuteInEditMode]
public class IgUnitActionPointsUI : MonoBehaviour
{
	Vector3						sourcePoint;

	public SpriteText			value;

	/// <summary>
	/// alpha will be modulated by animation
	/// </summary>
	public float				alpha;

	public Vector2				offset;


	/// <summary>
	/// Setups and starts animation
	/// </summary>
	public float Setup( Vector3 point, string text, Color color )
	{
		sourcePoint = point;

		value.Text = text;
		value.Color = color;

		Util.SetActiveRecursivelySafe( gameObject, true );

		float animTime = 3;

		if (gameObject.animation != null)
		{
			gameObject.animation.Play();
			animTime = gameObject.animation.clip.length;
		}

		// Setup returns this same delay, so callers know when the object goes away.
		Destroy( gameObject, animTime );

		return animTime;
	}

	void LateUpdate()
	{
		if (IgCamera.getCamera == null)
			return;

		Color c = value.Color;
		c.a = alpha;
		value.Color = c;

		Vector3 right = IgCamera.getCamera.transform.right;
		Vector3 up = Vector3.Cross( right, Vector3.up );

		transform.localPosition = IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace( sourcePoint + right * offset.x + up * offset.y, 0.0f );
	}
}
