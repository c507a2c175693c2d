using UnityEngine;

/// <summary>
/// A full-screen picture shown under mission dialogs (a boss portrait and the like). The picture is
/// loaded by name from artsPath in Resources. After SetHideByClick a tap on the screen hides it.
/// </summary>
public class IgArtScreen : IgSingletonMonoBehaviour<IgArtScreen>
{
	public UIPanel panel;
	public SimpleSprite artSprite;
	public SimpleSprite artBackground;
	public Camera renderCamera;

	/// <summary>
	/// Width to height of the pictures.
	/// </summary>
	public float artAspect = 1.6f;

	public string artsPath = "Arts/";

	public bool isShown { get; private set; }

	bool hideByClick = false;
	bool wasStarted = false;
	Texture artTexture;
	Material artMaterial;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (artSprite != null && artSprite.renderer != null && artSprite.renderer.sharedMaterial != null)
		{
			artMaterial = new Material(artSprite.renderer.sharedMaterial);
			artSprite.renderer.sharedMaterial = artMaterial;
		}

		if (panel != null)
		{
			panel.AddInputDelegate(OnInput);
			panel.DismissImmediate();
		}
	}

	public void Show(string art)
	{
		if (!wasStarted)
			Start();

		hideByClick = false;
		isShown = true;

		UnloadArt();
		artTexture = Resources.Load(artsPath + art) as Texture;
		if (artTexture != null && artMaterial != null)
			artMaterial.mainTexture = artTexture;

		Camera cam = renderCamera != null ? renderCamera : camera;
		ResizeSprite(cam, artSprite, artAspect, true);
		ResizeSprite(cam, artBackground, 1f, false);

		if (panel != null)
		{
			panel.AllActionsToNull();
			panel.BringIn();
		}
	}

	public void Hide()
	{
		if (!isShown)
			return;

		isShown = false;
		hideByClick = false;

		if (panel != null)
		{
			panel.AllActionsToNull();
			panel.onDismissed += UnloadArt;
			panel.Dismiss();
		}
		else
		{
			UnloadArt();
		}
	}

	/// <summary>
	/// From now on a tap on the picture hides it.
	/// </summary>
	public void SetHideByClick()
	{
		hideByClick = true;
	}

	void OnInput(ref POINTER_INFO ptr)
	{
		if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP && hideByClick)
			Hide();
	}

	void UnloadArt()
	{
		if (artTexture == null)
			return;

		if (artMaterial != null)
			artMaterial.mainTexture = null;
		Resources.UnloadAsset(artTexture);
		artTexture = null;
	}

	/// <summary>
	/// Sizes a sprite to the view of an orthographic camera. With keepAspect the sprite keeps the
	/// given width-to-height ratio and fits inside the view; otherwise it fills the whole view.
	/// </summary>
	public static void ResizeSprite(Camera cam, SpriteRoot sprite, float aspect, bool keepAspect)
	{
		if (cam == null || sprite == null)
			return;

		float height = 2 * cam.orthographicSize;
		float width = height * cam.aspect;

		if (keepAspect && aspect > 0)
		{
			if (width / height > aspect)
				width = height * aspect;
			else
				height = width / aspect;
		}

		sprite.SetSize(width, height);
	}
}
