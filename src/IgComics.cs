/*
 * Plays a sequence of comic pages, each a stack of animated pictures with optional localized
 * captions. ShowPages brings in the panel, and once it is in, ProcessShowPages walks the page ids,
 * running ProcessShowPage for each page found in IgDatabase; at the end Hide fades the pictures
 * out, unloads textures and calls the finish callback once. The pressedState field is shared
 * between the input handlers and the coroutines: buttons and swipes set it, and the coroutines
 * poll it every frame to pause, skip ahead or step back. Caption fades run in textAlphaCoroutine,
 * which Update steps each frame instead of StartCoroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IgComics : IgSingletonMonoBehaviour<IgComics>
{
	private const string resourcesPath = "Art/Comics/";
	private const string moveClipName = "move";
	
	/// <summary>
	/// The border is larger than the picture it frames; CreatePicture turns these sizes into
	/// texture scale ratios.
	/// </summary>
	private const int mainPictureWidth = 1920;
	private const int mainPictureHeight = 1080;
	private const int borderWidth = 2144;
	private const int borderHeight = 1320;
	/// <summary>
	/// Each new picture on a page is placed this much lower in local z than the previous one.
	/// </summary>
	private const float depthStep = 0.5f;
	private const float fadedFactor = 0.5f;
	
	private const float dismissPeriod = 0.3f;
	private const float fadePeriod = 1.0f;
	private const float minWaitPeriod = 1.0f;
	/// <summary>
	/// Seconds of auto-advance wait per caption character; see the period calculation in
	/// ProcessShowPage.
	/// </summary>
	private const float letterWaitPeriod = 1.0f;
	private const float showTextPeriod = 1.0f;
	private const float waitAfterText = 1.0f;
	private const float animationSpeed = 1.2f;
	private const float minDragOffet = 10.0f;
	private const float maxDragAngle = 60.0f;
	
	/// <summary>
	/// Skip cuts short the current wait or fade, Pause holds the coroutines, and Prev makes the
	/// page loop step back one page.
	/// </summary>
	private enum PressedState
	{
		Normal,
		Skip,
		Pause,
		Prev,
		Next
	}
	
	private class Picture
	{
		public GameObject go = null;
		public SimpleSprite sprite = null;
		public AnimationClip clip = null;
		public Animation moving = null;
		
		public Material material = null;
		public Texture texture = null;
		
		public float currFading = 0.0f;
		public float currStroke = 0.0f;
		
		/// <summary>
		/// fading darkens the colour from 1 toward fadedFactor, so fading 1 gives 0.5 grey; stroke
		/// goes in the alpha of _StrokeFactors and alpha in the alpha of _Color.
		/// </summary>
		public void SetupMode(float fading, float stroke, float alpha)
		{
			currFading = fading;
			currStroke = stroke;
			float c = Mathf.Lerp(1.0f, fadedFactor, fading);
			Color colorR = new Color(c, c, c, alpha);
			Color colorG = new Color(c, c, c, 1.0f);
			Color colorB = new Color(c, c, c, stroke);
			material.SetColor("_Color", colorR);
			material.SetColor("_FrameFactors", colorG);
			material.SetColor("_StrokeFactors", colorB);
		}
		
		/// <summary>
		/// Removes and destroys the clip registered under moveClipName, returns the loaded clip and
		/// texture to IgResources, then destroys the material copy and the root object.
		/// </summary>
		public void Destroy()
		{
			if (moving != null)
			{
				AnimationClip movingClip = moving.GetClip(moveClipName);
				if (movingClip != null)
				{
					moving.RemoveClip(movingClip);
					DestroyObject(movingClip);
				}
			}
			UnloadResource(ref clip);
			
			UnloadResource(ref texture);
			if (material != null) DestroyObject(material);
			if (go != null) DestroyObject(go);
		}
	};
	
	[SerializeField] GameObject picturePrefab = null;
	[SerializeField] UIPanel panel = null;
	[SerializeField] SpriteText text = null;
	[SerializeField] ControlBase skipControl = null;
	[SerializeField] RalreVoInputHelper prevButton = null;
	[SerializeField] RalreVoInputHelper pauseButton = null;
	[SerializeField] RalreVoInputHelper nextButton = null;
	[SerializeField] PackedSprite pauseButtonIcon = null;
	
	Action onFinish;
	
	readonly List<Picture> pictures = new List<Picture>();
	
	IgCoroutine textAlphaCoroutine;
	
	bool skipFadeTextAlpha;
	
	bool autoShowMode;
	
	bool dragMode;
	bool waitToDrag;
	Vector3 startDragPos;

	PressedState pressedStateValue;
	/// <summary>
	/// The pause icon is refreshed only when the value actually changes.
	/// </summary>
	PressedState pressedState
	{
		get { return pressedStateValue; }
		set
		{
			if (value != pressedStateValue)
			{
				pressedStateValue = value;
				UpdatePauseButton();
			}
		}
	}
	
	Texture borderTexture;
	Texture strokeTexture;
	
	public override void OnDestroy()
	{
		UnloadResources();
		base.OnDestroy();
	}
	
	/// <summary>
	/// Wires the button callbacks and starts with the panel dismissed and the skip surface hidden;
	/// nothing is wired if the singleton base's Awake returns false.
	/// </summary>
	public override bool Awake()
	{
		if (!base.Awake())
			return false;
		skipControl.AddInputDelegate(SkipInputDelegate);
		prevButton.Clicked = OnPrevClick;
		pauseButton.Clicked = OnPauseClick;
		nextButton.Clicked = OnNextClick;
		panel.DismissImmediate();
		Util.SetActiveSafe(skipControl.gameObject, false);
		return true;
	}
	
	/// <summary>
	/// With null pages the callback runs at once and is cleared. Otherwise the page coroutine
	/// starts only after the panel finishes bringing in.
	/// </summary>
	public void ShowPages(string[] pages, Action finish)
	{
		onFinish = finish;
		
		if (pages == null)
		{
			if (onFinish != null)
	    	{
	      		onFinish();
	      		onFinish = null;
	    	}
			return;
		}
		
		text.Text = string.Empty;
		panel.onBroughtIn += delegate
		{
			StartCoroutine(ProcessShowPages(pages));
		};
		panel.BringIn();
		
		InitButton(prevButton);
		InitButton(pauseButton);
		InitButton(nextButton);
		
		UpdatePauseButton();
	}
	
	void Hide()
	{
		Util.SetActiveSafe(skipControl.gameObject, false);
		StartCoroutine(HideImpl());
	}
	
	/// <summary>
	/// Calls process with elapsed/period each frame, using real time so Time.timeScale does not
	/// affect it; e.g. period 0.3 after 0.15 s gives 0.5. It always ends with process(1.0), either
	/// on timeout or when skipped returns true, and a period of 0 finishes on the first call.
	/// </summary>
	IEnumerator ProcessByPeriod(float period, Action<float> process, Func<bool> skipped)
	{
		float start = Time.realtimeSinceStartup;
		while (true)
		{
			float d = Time.realtimeSinceStartup - start;
			if (d >= period || skipped())
			{
				process(1.0f);
				break;
			}
			process(d / period);
			yield return null;
		}
	}

	/// <summary>
	/// Starts each PackedSprite under the button and plays its first animation, if it has any.
	/// </summary>
	void InitButton(RalreVoInputHelper button)
	{
		PackedSprite[] sprites = button.gameObject.GetComponentsRecursively<PackedSprite>();
		foreach (PackedSprite sprite in sprites)
		{
			sprite.Start();
			if (sprite.animations != null && sprite.animations.Length > 0)
				sprite.PlayAnim(0);
		}
	}
	
	/// <summary>
	/// Fades every picture's alpha to zero over dismissPeriod, keeping its current fading and
	/// stroke, with no skip, then destroys them.
	/// </summary>
	IEnumerator HidePictures()
	{
		yield return StartCoroutine(ProcessByPeriod(dismissPeriod, delegate(float f)
		{
			foreach (Picture picture in pictures)
				picture.SetupMode(picture.currFading, picture.currStroke, 1.0f - f);
		}, delegate() { return false;}));
		
		DestroyPictures();
	}
	
	/// <summary>
	/// onFinish is cleared after the call so the callback runs at most once per ShowPages.
	/// </summary>
	IEnumerator HideImpl()
	{
		panel.Dismiss();
		yield return StartCoroutine(HidePictures());
		
		UnloadResources();
		if (onFinish != null)
    	{
      		onFinish();
      		onFinish = null;
    	}
	}
	
	/// <summary>
	/// Does nothing if the reference already holds a texture, so the shared border textures load
	/// once and are reused by every picture.
	/// </summary>
	static void LoadTextureResource(ref Texture texture, string path)
	{
		if (texture != null)
			return;
		
		texture = IgSingletonClassic<IgResources>.i.Load(path) as Texture;
	}
	
	/// <summary>
	/// Nulls the reference after unloading, so a repeated call is a no-op.
	/// </summary>
	static void UnloadResource<T>(ref T obj) where T : UnityEngine.Object
	{
		if (obj == null)
			return;
		
		IgSingletonClassic<IgResources>.i.Unload(obj);
		obj = null;
	}
	
	static AnimationClip LoadAnimationResource(string path)
	{
		return IgSingletonClassic<IgResources>.i.Load(path) as AnimationClip;
	}
	
	void LoadResources()
	{
		LoadTextureResource(ref borderTexture, resourcesPath + "border");
		LoadTextureResource(ref strokeTexture, resourcesPath + "border_stroke");
	}
	
	void DestroyPictures()
	{
		foreach (Picture picture in pictures)
			picture.Destroy();
		pictures.Clear();
	}
	
	void UnloadResources()
	{
		DestroyPictures();
		
		UnloadResource(ref borderTexture);
		UnloadResource(ref strokeTexture);
	}
	
	/// <summary>
	/// Offsets a scaled texture so it stays centred; e.g. scale 2144/1920 ≈ 1.1167 gives an offset
	/// of about -0.0583.
	/// </summary>
	static Vector2 CenterOffset(Vector2 scale)
	{
		return new Vector2((1.0f - scale.x) * 0.5f, (1.0f - scale.y) * 0.5f);
	}
	
	/// <summary>
	/// Builds the picture under the panel at the given depth, gives it its own material copy so
	/// colour changes stay per picture, and registers it in pictures for later hiding and
	/// unloading.
	/// </summary>
	Picture CreatePicture(string picturePath, float depth, string animationPath)
	{
		Picture picture = new Picture();
		
		picture.go = new GameObject("picture");
		picture.go.transform.parent = panel.transform;
		picture.go.transform.localPosition = new Vector3(0.0f, 0.0f, depth);
		
		GameObject instance = UnityEngine.Object.Instantiate(picturePrefab) as GameObject;
		instance.transform.parent = picture.go.transform;
		
		picture.sprite = instance.GetComponentInChildrenSafe<SimpleSprite>();
		
		picture.texture = null;
		LoadTextureResource(ref picture.texture, resourcesPath + picturePath);
		
		picture.material = new Material(picture.sprite.renderer.sharedMaterial);
		picture.sprite.renderer.sharedMaterial = picture.material;
		
		picture.material.mainTexture = picture.texture;
		
		LoadResources();
		
		picture.material.SetTexture("_FrameTex", borderTexture);
		picture.material.SetTexture("_StrokeTex", strokeTexture);
		
		Vector2 scale = new Vector2((float)borderWidth / (float)mainPictureWidth, (float)borderHeight / (float)mainPictureHeight);
		picture.material.mainTextureScale = scale;
		picture.material.mainTextureOffset = CenterOffset(scale);
		
		// The mask uses half the main scale: about 0.558 × 0.611 with offsets of about 0.221 and
		// 0.194.
		Vector2 maskScale = new Vector2(scale.x * 0.5f, scale.y * 0.5f);
		picture.material.SetTextureScale("_MaskTex", maskScale);
		picture.material.SetTextureOffset("_MaskTex", CenterOffset(maskScale));
		
		picture.SetupMode(0.0f, 1.0f, 1.0f);
		
		picture.clip = LoadAnimationResource("Art/Comics/Animations/" + animationPath);
		picture.moving = instance.animation;
		if (picture.clip != null)
		{
			picture.moving.AddClip(picture.clip, moveClipName);
			picture.moving.Play(moveClipName);
			AnimationState anim = picture.moving[moveClipName];
			if (anim != null) anim.speed = animationSpeed;
		}
		
		pictures.Add(picture);
		return picture;
	}
	
	/// <summary>
	/// Pages missing from the database are skipped. Prev steps back but never below the first page,
	/// so with pages [a, b], Prev on b replays a. Pictures from the previous page fade out before
	/// the next page starts.
	/// </summary>
	IEnumerator ProcessShowPages(string[] pages)
	{
		Util.SetActiveSafe(skipControl.gameObject, true);
		
		int pageId = 0;
		while (pageId < pages.Length)
		{
			IgDatabase.ComicsPage page = IgSingletonClassic<IgDatabase>.i.GetComicsPage(pages[pageId]);
			if (page == null)
			{
				pageId++;
				continue;
			}
			
			pressedState = PressedState.Normal;
			
			if (pictures.Count > 0)
				yield return StartCoroutine(HidePictures());
			yield return StartCoroutine(ProcessShowPage(page));
			
			if (pressedState == PressedState.Prev)
			{
				if (pageId > 0) pageId--;
			}
			else
				pageId++;
		}
		
		Hide();
	}
	
	/// <summary>
	/// For each picture: wait out a pause and stop on Prev, dim the previous picture, create the
	/// new one with its caption, wait for its move animation, wait in auto or manual mode, then
	/// fade the caption out. autoShowMode is reset here, so auto-advance resumes on each new page.
	/// </summary>
	IEnumerator ProcessShowPage(IgDatabase.ComicsPage page)
	{
		dragMode = false;
		waitToDrag = true;
		autoShowMode = true;
		
		float depth = 0.0f;
		Picture picture = null;
		
		foreach (IgDatabase.ComicsPicture cpic in page.pictures)
		{
			while (pressedState == PressedState.Pause)
				yield return null;
			if (pressedState == PressedState.Prev)
				yield break;
			
			if (picture != null)
			{
				// Fading goes from 0 to 1 while the stroke goes from 1 to 0 over dismissPeriod; a
				// skip jumps straight to the end state.
				yield return StartCoroutine(ProcessByPeriod(dismissPeriod, delegate(float f)
				{
					picture.SetupMode(f, 1.0f - f, 1.0f);
				}, delegate() { return NeedSkip(); }));
				// Clears only Skip so one tap does not also skip the next phase, while Prev stays
				// set for the check below.
				ResetSkip();
			}
			
			while (pressedState == PressedState.Pause)
				yield return null;
			if (pressedState == PressedState.Prev)
				yield break;
			
			picture = CreatePicture(cpic.picture, depth, cpic.animation);
			
			string locText = null;
			if (!string.IsNullOrEmpty(cpic.text) && pressedState != PressedState.Next)
			{
				IgLocalizationTag locTag = new IgLocalizationTag(cpic.text);
				if (IgSingletonClassic<IgLocalization>.i.IsString(locTag))
				{
					locText = IgSingletonClassic<IgLocalization>.i.GetString(new IgLocalizationTag(cpic.text));
					text.Text = locText;
					// Replacing the coroutine drops any caption fade still running.
					textAlphaCoroutine = new IgCoroutine(FadeText(showTextPeriod, 1.0f));
				}
			}
			
			depth -= depthStep;
			
			while (picture.moving.isPlaying)
			{
				// A skip jumps the animation to its last frame and also cuts short the caption
				// fade-in.
				if (NeedSkip())
				{
					ResetSkip();
					AnimationState state = picture.moving[moveClipName];
					if (state != null) state.time = state.clip.length;
					skipFadeTextAlpha = true;
				}
				
				yield return null;
			}
			
			if (autoShowMode)
			{
				// For example, a 5-character caption waits 5 × 1 − 1 = 4 s; no caption, or a very
				// short one, waits the 1 s minimum.
				float period = Mathf.Max(locText != null ? locText.Length * letterWaitPeriod - waitAfterText : 0.0f, minWaitPeriod);
				yield return StartCoroutine(WaitCanSkip(period));
			}
			else
			{
				// In manual mode the pause icon shows paused, and the coroutine waits until a tap,
				// swipe, pause toggle or Prev sets a skip state.
				pressedState = PressedState.Pause;
				while (!NeedSkip())
					yield return null;
			}
			
			while (pressedState == PressedState.Pause)
				yield return null;
			// If a skip state is still set the caption is hidden at once; otherwise it fades out
			// over fadePeriod, and a skip during the fade makes it finish immediately.
			if (!NeedSkip())
			{
				textAlphaCoroutine = new IgCoroutine(FadeText(fadePeriod, 0.0f));
				while (textAlphaCoroutine != null)
				{
					if (NeedSkip())
						skipFadeTextAlpha = true;
					yield return null;
				}
			}
			else
			{
				SetTextAlpha(0.0f);
			}
		}
		
		// After the last picture the page holds in Pause, even in auto mode, until the user acts,
		// unless Prev or Skip is already set.
		if (pressedState != PressedState.Prev && pressedState != PressedState.Skip)
			pressedState = PressedState.Pause;
		while (pressedState == PressedState.Pause)
			yield return null;
	}
	
	/// <summary>
	/// Steps the caption fade once per frame; clearing it to null when done is what ProcessShowPage
	/// waits for.
	/// </summary>
	void Update()
	{
		if (textAlphaCoroutine != null && !textAlphaCoroutine.Process())
			textAlphaCoroutine = null;
	}
	
	IEnumerator WaitCanSkip(float period)
	{
		float waitT = Time.realtimeSinceStartup + period;
		while (waitT > Time.realtimeSinceStartup)
		{
			if (NeedSkip()) break;
			yield return null;
		}
	}
	
	/// <summary>
	/// This is not an iterator itself, so the skip flag is reset and the start alpha is read when
	/// it is called, not on the first step.
	/// </summary>
	IEnumerator FadeText(float period, float alpha)
	{
		skipFadeTextAlpha = false;
		float startAlpha = text.Color.a;
		return ProcessByPeriod(period, delegate(float f)
		{
			SetTextAlpha(Mathf.Lerp(startAlpha, alpha, f));
			},
			delegate() { return skipFadeTextAlpha; });
	}
	
	void SetTextAlpha(float alpha)
	{
		Color color = text.Color;
		color.a = alpha;
		text.SetColor(color);
	}
	
	bool NeedSkip()
	{
		return pressedState == PressedState.Skip || pressedState == PressedState.Prev || pressedState == PressedState.Next;
	}
	
	/// <summary>
	/// A tap skips. A drag records its start point and then skips once the pointer has moved more
	/// than minDragOffet to the left within 60° of horizontal (|dy/dx| &lt; tan 60° ≈ 1.73); e.g.
	/// 20 left and 30 up gives 1.5 and triggers. waitToDrag then blocks further swipes until
	/// release.
	/// </summary>
	void SkipInputDelegate(ref POINTER_INFO ptr)
	{
		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.TAP:
			dragMode = false;
			waitToDrag = true;
			OnSkipClick();
			break;
		case POINTER_INFO.INPUT_EVENT.RELEASE:
		case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
			dragMode = false;
			waitToDrag = true;
			break;
		case POINTER_INFO.INPUT_EVENT.DRAG:
			if (!waitToDrag) break;
			if (!dragMode)
			{
				dragMode = true;
				startDragPos = ptr.devicePos;
			}
			else
			{
				Vector3 offset = -(ptr.devicePos - startDragPos);
				if (offset.x > minDragOffet && Mathf.Abs(offset.y / offset.x) < Mathf.Tan(maxDragAngle * Mathf.Deg2Rad))
				{
					OnSkipClick();
					dragMode = false;
					waitToDrag = false;
				}
			}
			break;
		}
	}
	
	/// <summary>
	/// Any user input turns off auto-advance for the rest of the current page.
	/// </summary>
	void OnSkipClick()
	{
		autoShowMode = false;
		pressedState = PressedState.Skip;
	}
	
	void ResetSkip()
	{
		if (pressedState == PressedState.Skip)
			pressedState = PressedState.Normal;
	}
	
	void OnPrevClick()
	{
		autoShowMode = false;
		pressedState = PressedState.Prev;
	}
	
	/// <summary>
	/// Toggles pause; resuming sets Skip, so it also ends the wait it interrupted.
	/// </summary>
	void OnPauseClick()
	{
		autoShowMode = false;
		if (pressedState == PressedState.Pause)
			pressedState = PressedState.Skip;
		else
			pressedState = PressedState.Pause;
	}
	
	void OnNextClick()
	{
		OnSkipClick();
	}
	
	/// <summary>
	/// Plays icon animation 1 while paused and 0 otherwise; does nothing while the icon is
	/// inactive.
	/// </summary>
	void UpdatePauseButton()
	{
		if (!pauseButtonIcon.gameObject.IsActiveSafe())
			return;
		int animId = pressedState == PressedState.Pause ? 1 : 0;
		pauseButtonIcon.PlayAnim(animId);
	}

	/// <summary>
	/// Yields a conditional localization tag, tied to the caption control, for each non-empty
	/// caption on every comics page.
	/// </summary>
	[LocalizationTag]
	IEnumerator AddLocalizationTags()
	{
		foreach (IgDatabase.ComicsPage page in IgSingletonClassic<IgDatabase>.i.GetComicsPages())
		{
			foreach (IgDatabase.ComicsPicture cpic in page.pictures)
			{
				if (string.IsNullOrEmpty(cpic.text))
					continue;
				yield return new IgLocalizationTagInfo(new IgLocalizationTag(cpic.text), IgLocalizationTagInfo.Type.Conditional, text);
			}
		}
	}
}
