/*
 * Applies a shader LOD limit to the listed shaders at start. SetLOD ignores a value equal to the
 * current one, which is initially 0.
 */
using UnityEngine;

public class IgShaderLOD : MonoBehaviour
{
	public Shader[] shaders;

	int shadersLOD;

	void Start()
	{
		var initialLOD = 1000;

		initialLOD = 250;

		SetLOD(initialLOD);
	}

	public void SetLOD(int lod)
	{
		if (lod == shadersLOD)
			return;

		shadersLOD = lod;
		Shader.globalMaximumLOD = 1000;

		if (shaders != null)
		{
			foreach (var shader in shaders)
				shader.maximumLOD = shadersLOD;
		}
	}
}
