using UnityEngine;

/// <summary>
/// Resizes a sprite behind a menu. In the full regime the sprite covers the whole view of its
/// camera; otherwise it keeps the size it was made with.
/// </summary>
public class IgSimpleSpriteResizer : MonoBehaviour
{
	public SpriteRoot sprite;
	public bool fullScreen = true;

	Vector2 baseSize;
	bool wasStarted;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;

		if (sprite == null)
			sprite = GetComponent<SpriteRoot>();
		if (sprite != null)
			baseSize = new Vector2(sprite.width, sprite.height);

		SetRegim(fullScreen);
	}

	public void SetRegim(bool full)
	{
		Start();
		fullScreen = full;
		if (sprite == null)
			return;

		if (!full)
		{
			sprite.SetSize(baseSize.x, baseSize.y);
			return;
		}

		Camera cam = sprite.RenderCamera;
		if (cam != null && cam.orthographic)
		{
			float h = cam.orthographicSize * 2f;
			sprite.SetSize(h * cam.aspect, h);
		}
		else
		{
			sprite.SetSize(Screen.width, Screen.height);
		}
	}
}
