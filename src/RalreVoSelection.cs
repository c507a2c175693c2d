using UnityEngine;

/// <summary>
/// The highlight that marks the control under the mouse on desktop builds: one frame object that
/// is moved onto the selected control, sized to it and mirrored as the control asks, and hidden
/// again when that control lets the selection go.
/// </summary>
public class RalreVoSelection : IgSingletonMonoBehaviour<RalreVoSelection>
{
	public enum SelectionType
	{
		NONE,
		FRAME,
		GLOW
	}

	public enum SelectionInversion
	{
		NONE,
		ONX,
		ONY,
		ONXY
	}

	/// <summary>
	/// What is selected: the object, its middle in the world and its size there, and the camera
	/// that draws it.
	/// </summary>
	public class SelectionerInfo
	{
		public readonly GameObject target;
		public readonly Vector3 center;
		public readonly Vector2 size;
		public readonly Camera camera;

		public SelectionerInfo(SpriteRoot sprite)
		{
			target = sprite.gameObject;
			center = sprite.transform.position;
			Vector3 scale = sprite.transform.lossyScale;
			size = new Vector2(sprite.width * scale.x, sprite.height * scale.y);
			camera = sprite.RenderCamera;
		}

		public SelectionerInfo(MeshFilter meshFilter, Camera cam)
		{
			target = meshFilter.gameObject;
			Bounds b = meshFilter.sharedMesh.bounds;
			center = meshFilter.transform.TransformPoint(b.center);
			Vector3 scale = meshFilter.transform.lossyScale;
			size = new Vector2(b.size.x * scale.x, b.size.y * scale.y);
			camera = cam;
		}

		public bool IsSame(SelectionerInfo other)
		{
			return other != null && other.target == target;
		}
	}

	/// <summary>One frame object per selection type, indexed by the type (NONE has none).</summary>
	public SpriteRoot[] frames = new SpriteRoot[0];
	/// <summary>How far in front of the control the frame stands.</summary>
	public float depthOffset = 0.1f;

	SelectionerInfo current;
	SpriteRoot shown;

	public static bool isAvailable
	{
		get { return isInstantiated && instance.enabled; }
	}

	public void ShowSelectionImpl(SelectionerInfo info, SelectionType type, SelectionInversion inversion)
	{
		if (info == null || type == SelectionType.NONE)
			return;

		int idx = (int)type;
		SpriteRoot frame = frames != null && idx < frames.Length ? frames[idx] : null;
		if (shown != null && shown != frame)
			shown.gameObject.SetRenderableRecursively(false);

		current = info;
		shown = frame;
		if (frame == null)
			return;

		Vector3 pos = info.center;
		pos.z -= depthOffset;
		frame.transform.position = pos;
		frame.SetSize(info.size.x, info.size.y);
		bool flipX = inversion == SelectionInversion.ONX || inversion == SelectionInversion.ONXY;
		bool flipY = inversion == SelectionInversion.ONY || inversion == SelectionInversion.ONXY;
		Vector3 s = frame.transform.localScale;
		frame.transform.localScale = new Vector3(Mathf.Abs(s.x) * (flipX ? -1f : 1f), Mathf.Abs(s.y) * (flipY ? -1f : 1f), s.z);
		if (info.camera != null)
			frame.SetCamera(info.camera);
		frame.gameObject.SetRenderableRecursively(true);
	}

	/// <summary>
	/// Hides the selection when it belongs to the given control.
	/// </summary>
	public void HideSelectionImpl(SelectionerInfo info)
	{
		if (current == null || !current.IsSame(info))
			return;

		current = null;
		if (shown != null)
			shown.gameObject.SetRenderableRecursively(false);
		shown = null;
	}
}
