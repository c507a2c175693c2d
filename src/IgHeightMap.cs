using System;
using UnityEngine;

/// <summary>
/// Ground heights sampled on a square grid on the ground plane: heights[row * width + col] is the
/// height at x = origin.x + col * cellSize, z = origin.y + row * cellSize. Between samples the
/// height is interpolated; outside, the nearest edge sample is used. An empty map is flat at 0.
/// </summary>
[Serializable]
public class IgHeightMap
{
	public Vector2 origin;
	public float cellSize = 1f;
	public int width;
	public int height;
	public float[] heights = new float[0];

	float Sample(int col, int row)
	{
		col = Mathf.Clamp(col, 0, width - 1);
		row = Mathf.Clamp(row, 0, height - 1);
		return heights[row * width + col];
	}

	public float GetHeight(Vector3 position)
	{
		if (width <= 0 || height <= 0 || heights == null || heights.Length < width * height)
			return 0f;

		float u = Mathf.Clamp((position.x - origin.x) / cellSize, 0f, width - 1);
		float v = Mathf.Clamp((position.z - origin.y) / cellSize, 0f, height - 1);
		int col = Mathf.FloorToInt(u);
		int row = Mathf.FloorToInt(v);
		u -= col;
		v -= row;

		float h0 = Mathf.Lerp(Sample(col, row), Sample(col + 1, row), u);
		float h1 = Mathf.Lerp(Sample(col, row + 1), Sample(col + 1, row + 1), u);
		return Mathf.Lerp(h0, h1, v);
	}
}
