/*
 * Icon description: a UV rectangle plus materials for normal, grayscale and contour drawing.
 */
using UnityEngine;

public struct IgIconDesc
{
	public Rect		uv;
	public Material	material;
	public Material	grayscaleMaterial;
	public Material	grayscaleMaterialAlpha;
	public Material	contourMaterial;
	public Material	contourGrayScaleMaterial;
}
