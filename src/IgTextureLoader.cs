/*
 * Builds a material copy carrying a loaded texture, and releases both on Unload or on the next
 * Load.
 */
using UnityEngine;

public struct IgTextureLoader
{
	Texture texture;
	Material material;

	public Material Load(Material materialTemplate, string texturePath)
	{
		Unload();

		texture = IgSingletonClassic<IgResources>.i.Load(texturePath) as Texture;
		// A missing texture returns the shared template, and Unload then does nothing because
		// texture is null.
		if (texture == null)
			return materialTemplate;

		material = new Material(materialTemplate);
		material.mainTexture = texture;

		return material;
	}

	public void Unload()
	{
		if (texture == null)
			return;

		material.mainTexture = null;

		IgSingletonClassic<IgResources>.i.Unload(texture);
		texture = null;

		IgUtils.SafeDestroyImmediate(ref material);
	}
}
