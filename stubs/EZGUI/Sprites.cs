// Replaces the outside GUI controls library (EZ GUI): sprites (SpriteRoot, SimpleSprite, Sprite, PackedSprite)
// and their animations. They keep their size, colour, UVs, clipping, camera and current animation; nothing is drawn.
using System;
using UnityEngine;

/// <summary>One frame of a sprite animation: the part of the texture it shows.</summary>
[Serializable]
public class SPRITE_FRAME
{
	public Rect uvs = new Rect(0f, 0f, 1f, 1f);
}

/// <summary>A named sprite animation (a state of a packed sprite or a toggle button).</summary>
[Serializable]
public class UVAnimation
{
	public string name = "";
	/// <summary>The position of this animation in its sprite's list.</summary>
	public int index;
	public SPRITE_FRAME[] spriteFrames = new SPRITE_FRAME[] { new SPRITE_FRAME() };

	public UVAnimation Clone()
	{
		UVAnimation copy = (UVAnimation)MemberwiseClone();
		copy.spriteFrames = new SPRITE_FRAME[spriteFrames == null ? 0 : spriteFrames.Length];
		for (int i = 0; i < copy.spriteFrames.Length; i++)
			copy.spriteFrames[i] = new SPRITE_FRAME { uvs = spriteFrames[i].uvs };
		return copy;
	}
}

/// <summary>The base of every sprite: a quad of a given size and colour showing part of a texture.</summary>
public class SpriteRoot : MonoBehaviour, IUseCamera
{
	public float width;
	public float height;
	public Color color = Color.white;
	public Camera renderCamera;
	/// <summary>When set, Start takes the main camera if no camera is given.</summary>
	public bool useAutoRenderCam = true;
	/// <summary>When set, clipping (ClipRect) is ignored.</summary>
	public bool ignoreClipping;
	public bool mirrorY;
	/// <summary>The part of the texture shown, in UV space.</summary>
	public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
	/// <summary>How much of the sprite is cut away from the top and from the bottom (0..1).</summary>
	public float truncateTop;
	public float truncateBottom;

	[NonSerialized] protected bool clipped;
	[NonSerialized] protected Rect clipRect;
	[NonSerialized] protected bool started;

	public virtual Camera RenderCamera
	{
		get { return renderCamera; }
		set { SetCamera(value); }
	}

	public void SetCamera() { SetCamera(renderCamera); }

	public virtual void SetCamera(Camera c)
	{
		renderCamera = c;
	}

	public virtual void Start()
	{
		started = true;
		if (renderCamera == null && useAutoRenderCam)
			renderCamera = Camera.main;
	}

	public virtual void SetSize(float w, float h)
	{
		width = w;
		height = h;
	}

	public virtual void SetColor(Color c)
	{
		color = c;
	}

	/// <summary>The visible part of the sprite in its local space: all of it when unclipped, else its
	/// overlap with the clipping rectangle (empty when it lies outside).</summary>
	public virtual Rect ClipRect
	{
		get
		{
			Rect own = new Rect(-width / 2f, -height / 2f, width, height);
			if (!clipped || ignoreClipping)
				return own;
			return EZRects.Intersect(own, clipRect);
		}
		set
		{
			clipRect = value;
			clipped = true;
		}
	}

	public virtual void Unclip()
	{
		if (ignoreClipping)
			return;
		clipped = false;
	}

	public void SetUVs(Rect uv)
	{
		uvRect = uv;
	}

	public void InitUVs()
	{
		uvRect = new Rect(0f, 0f, 1f, 1f);
	}

	/// <summary>Applies the UVs to the mesh; no mesh is drawn here.</summary>
	public virtual void UpdateUVs()
	{
	}

	/// <summary>Applies the half-texel bleed compensation to the UVs; no texels are sampled here.</summary>
	public void SetBleedCompensation()
	{
	}

	public void TruncateTop(float pct)
	{
		truncateTop = Mathf.Clamp01(pct);
	}

	public void TruncateBottom(float pct)
	{
		truncateBottom = Mathf.Clamp01(pct);
	}

	public void SetMaterial(Material mat)
	{
		if (renderer != null)
			renderer.sharedMaterial = mat;
	}
}

/// <summary>A sprite showing one fixed part of a texture.</summary>
public class SimpleSprite : SpriteRoot
{
}

/// <summary>A sprite of its own texture.</summary>
public class Sprite : SpriteRoot
{
}

/// <summary>A sprite with named animations (states), one of which is current.</summary>
public class AutoSpriteBase : SpriteRoot
{
	public UVAnimation[] animations = new UVAnimation[0];
	public int defaultAnim;
	[NonSerialized] protected int curAnimIndex = -1;

	public UVAnimation[] States
	{
		get { return animations; }
		set { animations = value; }
	}

	public int CurAnimIndex
	{
		get { return curAnimIndex; }
	}

	public override void Start()
	{
		base.Start();
		if (curAnimIndex < 0 && animations != null && defaultAnim >= 0 && defaultAnim < animations.Length)
			curAnimIndex = defaultAnim;
	}

	protected int IndexOfAnim(string name)
	{
		if (animations == null)
			return -1;
		for (int i = 0; i < animations.Length; i++)
			if (animations[i] != null && animations[i].name == name)
				return i;
		return -1;
	}

	public UVAnimation GetCurAnim()
	{
		if (animations == null || curAnimIndex < 0 || curAnimIndex >= animations.Length)
			return null;
		UVAnimation anim = animations[curAnimIndex];
		if (anim != null)
			anim.index = curAnimIndex;
		return anim;
	}

	public void PlayAnim(int index)
	{
		if (animations == null || index < 0 || index >= animations.Length)
			return;
		curAnimIndex = index;
		animations[index].index = index;
	}

	public void PlayAnim(string name)
	{
		PlayAnim(IndexOfAnim(name));
	}

	public void SetState(int index)
	{
		PlayAnim(index);
	}

	public void SetState(string name)
	{
		PlayAnim(IndexOfAnim(name));
	}
}

/// <summary>A sprite whose animations come from a packed atlas.</summary>
public class PackedSprite : AutoSpriteBase
{
}

internal static class EZRects
{
	internal static Rect Intersect(Rect a, Rect b)
	{
		float xMin = Mathf.Max(a.xMin, b.xMin);
		float yMin = Mathf.Max(a.yMin, b.yMin);
		float xMax = Mathf.Min(a.xMax, b.xMax);
		float yMax = Mathf.Min(a.yMax, b.yMax);
		if (xMax < xMin) xMax = xMin;
		if (yMax < yMin) yMax = yMin;
		return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
	}
}
