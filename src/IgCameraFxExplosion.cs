using UnityEngine;

/// <summary>
/// A camera shake that goes with an effect: Fire shakes the game camera as the description says.
/// </summary>
public class IgCameraFxExplosion : MonoBehaviour
{
	public IgCameraExplosion.Desc desc = new IgCameraExplosion.Desc();

	public void Fire()
	{
		if (!IgSingletonMonoBehaviour<IgCamera>.isInstantiated && IgSingletonMonoBehaviour<IgCamera>.i == null)
			return;
		IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraExplosion(desc));
	}
}
