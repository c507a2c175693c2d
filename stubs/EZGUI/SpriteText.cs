// Replaces the outside GUI controls library (EZ GUI): SpriteText, a text drawn from a bitmap font. It keeps its
// text, colour, character size, anchor and width settings and lays the text out in lines so that its extent
// (TopLeft, BottomRight) can be read; nothing is drawn. With no font here every character is taken as half the
// character size wide.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpriteText : MonoBehaviour, IUseCamera
{
	public enum Anchor_Pos
	{
		Upper_Left,
		Upper_Center,
		Upper_Right,
		Middle_Left,
		Middle_Center,
		Middle_Right,
		Lower_Left,
		Lower_Center,
		Lower_Right
	}

	/// <summary>Width of a character as a part of the character size.</summary>
	const float charAspect = 0.5f;

	public string text = "";
	public Color color = Color.white;
	public float characterSize = 1f;
	public float lineSpacing = 1.1f;
	public Anchor_Pos anchor = Anchor_Pos.Upper_Left;
	/// <summary>Lines wider than this are wrapped (multiline) or checked against it; 0 means no limit.</summary>
	public float maxWidth;
	public bool maxWidthInPixels;
	public bool multiline = true;
	/// <summary>Lines beyond this many are dropped; 0 means no limit.</summary>
	public int maxNumberLines;
	public Camera renderCamera;
	public bool useAutoRenderCam = true;
	public bool ignoreClipping;

	[NonSerialized] bool clipped;
	[NonSerialized] string[] lines;
	[NonSerialized] float textWidth;
	[NonSerialized] float textHeight;

	public string Text
	{
		get { return text; }
		set
		{
			text = value ?? "";
			Layout();
		}
	}

	public Color Color
	{
		get { return color; }
		set { SetColor(value); }
	}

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
		if (renderCamera == null && useAutoRenderCam)
			renderCamera = Camera.main;
		Layout();
	}

	public void SetColor(Color c)
	{
		color = c;
	}

	/// <summary>Sets the colour and keeps the alpha.</summary>
	public void SetColorRGB(Color c)
	{
		color = new Color(c.r, c.g, c.b, color.a);
	}

	public void SetCharacterSize(float size)
	{
		characterSize = size;
		Layout();
	}

	public void SetAnchor(Anchor_Pos a)
	{
		anchor = a;
	}

	public void SetMaxWidth(float w)
	{
		maxWidth = w;
		Layout();
	}

	public void Unclip()
	{
		if (ignoreClipping)
			return;
		clipped = false;
	}

	/// <summary>How many lines the text would take within maxWidth at the current character size.</summary>
	public int CheckTextFit(string str)
	{
		return Wrap(str ?? "", true).Count;
	}

	/// <summary>The upper left corner of the laid out text in local space.</summary>
	public Vector3 TopLeft
	{
		get
		{
			if (lines == null) Layout();
			return new Vector3(LeftX(), TopY(), 0f);
		}
	}

	/// <summary>The lower right corner of the laid out text in local space.</summary>
	public Vector3 BottomRight
	{
		get
		{
			if (lines == null) Layout();
			return new Vector3(LeftX() + textWidth, TopY() - textHeight, 0f);
		}
	}

	float LeftX()
	{
		switch (anchor)
		{
			case Anchor_Pos.Upper_Center:
			case Anchor_Pos.Middle_Center:
			case Anchor_Pos.Lower_Center:
				return -textWidth / 2f;
			case Anchor_Pos.Upper_Right:
			case Anchor_Pos.Middle_Right:
			case Anchor_Pos.Lower_Right:
				return -textWidth;
			default:
				return 0f;
		}
	}

	float TopY()
	{
		switch (anchor)
		{
			case Anchor_Pos.Middle_Left:
			case Anchor_Pos.Middle_Center:
			case Anchor_Pos.Middle_Right:
				return textHeight / 2f;
			case Anchor_Pos.Lower_Left:
			case Anchor_Pos.Lower_Center:
			case Anchor_Pos.Lower_Right:
				return textHeight;
			default:
				return 0f;
		}
	}

	float CharWidth { get { return characterSize * charAspect; } }

	void Layout()
	{
		List<string> l = Wrap(text ?? "", multiline);
		if (maxNumberLines > 0 && l.Count > maxNumberLines)
			l.RemoveRange(maxNumberLines, l.Count - maxNumberLines);
		lines = l.ToArray();
		textWidth = 0f;
		foreach (string line in lines)
			textWidth = Mathf.Max(textWidth, line.Length * CharWidth);
		textHeight = string.IsNullOrEmpty(text) ? 0f : characterSize + (lines.Length - 1) * characterSize * lineSpacing;
	}

	/// <summary>Splits at line breaks and, when wrapping, between words so no line is wider than maxWidth
	/// (a single word wider than that keeps its own line).</summary>
	List<string> Wrap(string s, bool wrap)
	{
		List<string> result = new List<string>();
		int perLine = (wrap && maxWidth > 0f && CharWidth > 0f) ? Mathf.Max(1, (int)(maxWidth / CharWidth)) : int.MaxValue;
		foreach (string para in s.Split('\n'))
		{
			if (para.Length <= perLine)
			{
				result.Add(para);
				continue;
			}
			string line = "";
			foreach (string word in para.Split(' '))
			{
				string next = line.Length == 0 ? word : line + " " + word;
				if (next.Length > perLine && line.Length > 0)
				{
					result.Add(line);
					line = word;
				}
				else
					line = next;
			}
			result.Add(line);
		}
		return result;
	}
}
