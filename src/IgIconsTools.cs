using UnityEngine;

/// <summary>
/// Puts an icon of the atlas on a sprite: the sprite shows the icon's part of the atlas with the
/// material of the wanted look (sprite.SetupIcon(desc) or IgIconsTools.SetupIcon(sprite, desc)).
/// </summary>
public static class IgIconsTools
{
	public static void SetupIcon(this SpriteRoot sprite, IgIconDesc icon)
	{
		Setup(sprite, icon.material, icon.uv);
	}

	public static void SetupGrayscaleIcon(this SpriteRoot sprite, IgIconDesc icon)
	{
		Setup(sprite, icon.grayscaleMaterial, icon.uv);
	}

	public static void SetupGrayscaleAlphaIcon(this SpriteRoot sprite, IgIconDesc icon)
	{
		Setup(sprite, icon.grayscaleMaterialAlpha, icon.uv);
	}

	public static void SetupContourIcon(this SpriteRoot sprite, IgIconDesc icon)
	{
		Setup(sprite, icon.contourMaterial, icon.uv);
	}

	public static void SetupContourGrayscaleIcon(this SpriteRoot sprite, IgIconDesc icon)
	{
		Setup(sprite, icon.contourGrayScaleMaterial, icon.uv);
	}

	static void Setup(SpriteRoot sprite, Material material, Rect uv)
	{
		if (sprite == null)
			return;
		if (material != null && sprite.renderer != null)
			sprite.renderer.sharedMaterial = material;
		sprite.SetUVs(uv);
		sprite.UpdateUVs();
	}
}
