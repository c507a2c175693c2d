/*
 * Keeps a static set, shared by every instance, of Light components whose culling mask includes
 * layer 8. Each qualifying light adds itself in Awake and removes itself in OnDestroy, so
 * destroyed lights leave the set.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("IG/Character Light Registrator")]
public class IgCharacterLightRegistrator : MonoBehaviour
{
	private const int CharacterLayer = 8;

	private static readonly HashSet<Light> characterLightsStorage = new HashSet<Light>();

	public static HashSet<Light> characterLights
	{
		get { return characterLightsStorage; }
	}

	private void Awake()
	{
		var lightObject = GetComponent<Light>();
		if (lightObject == null)
		{
			return;
		}

		// 1 << 8 is 256, so a culling mask of 257 passes and a mask of 1 returns early.
		if ((lightObject.cullingMask & (1 << CharacterLayer)) == 0)
		{
			return;
		}

		if (characterLightsStorage.Contains(lightObject))
		{
			return;
		}

		characterLightsStorage.Add(lightObject);
	}

	private void OnDestroy()
	{
		var lightObject = GetComponent<Light>();
		if (!characterLightsStorage.Contains(lightObject))
		{
			return;
		}

		characterLightsStorage.Remove(lightObject);
	}
}
