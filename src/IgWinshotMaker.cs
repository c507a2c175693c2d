using UnityEngine;

/// <summary>
/// Takes the picture shown after a victory: shotCamera is pointed at the team still standing (or
/// at a piece of interface) and drawn into a texture of width by height pixels, which becomes the
/// texture of picture, if set, and is kept in shot for sharing.
/// </summary>
public class IgWinshotMaker : IgSingletonMonoBehaviour<IgWinshotMaker>
{
	public Camera shotCamera;
	public SpriteRoot picture;
	public int width = 512;
	public int height = 256;
	/// <summary>Where the camera stands, from the middle of the team.</summary>
	public Vector3 teamOffset = new Vector3(0f, 3f, -6f);

	public Texture2D shot { get; private set; }

	/// <summary>
	/// False when there is no camera, no mission or no living unit of the team to show.
	/// </summary>
	public bool MakeShot(IgUnit[] team, IgMissionParameters missionParameters)
	{
		if (shotCamera == null || missionParameters == null || team == null)
			return false;

		Vector3 center = Vector3.zero;
		int n = 0;
		foreach (IgUnit u in team)
		{
			if (u == null || !u.alive)
				continue;
			center += u.transform.position;
			n++;
		}
		if (n == 0)
			return false;
		center /= n;

		shotCamera.orthographic = false;
		shotCamera.transform.position = center + teamOffset;
		shotCamera.transform.LookAt(center);
		Render();
		return true;
	}

	/// <summary>
	/// Shoots the interface under root from root's position plus offset with an orthographic
	/// camera of the given size, seeing up to farClip away.
	/// </summary>
	public void MakeUIShot(GameObject root, Vector3 offset, float orthographicSize, float farClip)
	{
		if (shotCamera == null || root == null)
			return;

		shotCamera.orthographic = true;
		shotCamera.orthographicSize = orthographicSize;
		shotCamera.farClipPlane = farClip;
		shotCamera.transform.position = root.transform.position + offset;
		shotCamera.transform.rotation = root.transform.rotation;
		shotCamera.cullingMask = 1 << root.layer;
		Render();
	}

	void Render()
	{
		RenderTexture rt = new RenderTexture(width, height, 24);
		RenderTexture prevTarget = shotCamera.targetTexture;
		RenderTexture prevActive = RenderTexture.active;

		shotCamera.targetTexture = rt;
		shotCamera.Render();
		RenderTexture.active = rt;

		Texture2D tex = new Texture2D(width, height, TextureFormat.RGB24, false);
		tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
		tex.Apply();

		RenderTexture.active = prevActive;
		shotCamera.targetTexture = prevTarget;

		if (shot != null)
			Destroy(shot);
		shot = tex;

		if (picture != null && picture.renderer != null && picture.renderer.material != null)
			picture.renderer.material.mainTexture = shot;
	}
}
