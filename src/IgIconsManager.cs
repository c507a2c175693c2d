using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The icon atlas of the interface: each icon is a named part (UV rectangle) of the atlas, drawn
/// with one of the atlas materials (normal, grayscale, contour ...). Names are matched in any case;
/// an unknown name gives the EMPTY icon. It also holds the tint of each character class.
/// </summary>
public class IgIconsManager : IgSingletonMonoBehaviour<IgIconsManager>
{
	[Serializable]
	public class Icon
	{
		public string tag;
		public Rect uv;
	}

	public Material material;
	public Material grayscaleMaterial;
	public Material grayscaleMaterialAlpha;
	public Material contourMaterial;
	public Material contourGrayScaleMaterial;
	public Icon[] icons = new Icon[0];
	/// <summary>
	/// Tint of the character icons, by IgUnit.Class.
	/// </summary>
	public Color[] characterGradientColors = new Color[0];

	Dictionary<string, Icon> byTag;

	Icon FindIcon(string tag)
	{
		if (byTag == null)
		{
			byTag = new Dictionary<string, Icon>(StringComparer.OrdinalIgnoreCase);
			foreach (Icon icon in icons)
			{
				if (icon != null && !string.IsNullOrEmpty(icon.tag) && !byTag.ContainsKey(icon.tag))
					byTag.Add(icon.tag, icon);
			}
		}
		Icon found;
		if (tag != null && byTag.TryGetValue(tag, out found))
			return found;
		return byTag.TryGetValue(IgAutoSetupIcon.empty_tag, out found) ? found : null;
	}

	public IgIconDesc GetIcon(string tag)
	{
		Icon icon = FindIcon(tag);
		return new IgIconDesc
		{
			uv = icon != null ? icon.uv : new Rect(0f, 0f, 0f, 0f),
			material = material,
			grayscaleMaterial = grayscaleMaterial,
			grayscaleMaterialAlpha = grayscaleMaterialAlpha,
			contourMaterial = contourMaterial,
			contourGrayScaleMaterial = contourGrayScaleMaterial,
		};
	}

	public Color CharacterGradientColor(IgUnit.Class clas)
	{
		int index = (int)clas;
		return index >= 0 && index < characterGradientColors.Length ? characterGradientColors[index] : Color.white;
	}
}
