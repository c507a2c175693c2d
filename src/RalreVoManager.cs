/*
 * A singleton UI helper for a sprite-based GUI: it plays click sounds, moves panels in and out,
 * toggles renderers and colliders across hierarchies, retargets cameras, queues objects for
 * delayed destruction, and swaps a runtime-loaded texture onto a sprite. DestroyGameObject tags
 * objects with destroyTag, hides them, reparents them under trash and counts them down in
 * LateUpdate. That tag makes SetEnableEZGUI(MonoBehaviour) and SetUnclip skip them. InfoUpdater is
 * a separate helper that fades registered widgets out, writes new values into them and fades them
 * back in as one coroutine. Scroll lists and delegates registered through AddScroll feed
 * IsScrollingList, which IsButtonClick consults to reject presses made while a list is scrolling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class RalreVoManager : IgSingletonMonoBehaviour<RalreVoManager>
{
	/// <summary>
	/// Identifiers that PlaySoundClick matches against SoundClick.click to pick which configured
	/// AudioSource plays.
	/// </summary>
	[Serializable]
	public enum CLICKS
	{
		NONE,
		CLICK1,
		CLICK2,
		CLICK3,
		CLICK4,
		CLICK5,
		SLIDER1,
		SLIDER2,
		SLIDER3,
		SLIDER4,
		SLIDER5,
		LOCK,
		PANEL
	}

	public delegate bool IsScrollingDelegate();

	public delegate void ChangeValueSuccessDelegate(bool changed);

	/// <summary>
	/// Inspector pairing of a click identifier with the AudioSource that plays it; several entries
	/// may share an identifier, and PlaySoundClick then plays each of them.
	/// </summary>
	[Serializable]
	public class SoundClick
	{
		public RalreVoManager.CLICKS click;

		public AudioSource source;
	}

	/// <summary>
	/// One pending destruction: the object and its remaining lifetime in seconds, decremented by
	/// LateUpdate.
	/// </summary>
	private class GOD
	{
		public GameObject go;

		public float timeToLive;
	}

	/// <summary>
	/// Batches widget changes behind a fade. Register each widget with the value it should show
	/// through AddElement, then run Update as a coroutine. Only widgets whose NeedUpdate is true
	/// take part, and the optional callbacks fire at fixed points between the fade-out, the value
	/// writes and the fade-in.
	/// </summary>
	public class InfoUpdater
	{
		/// <summary>
		/// Common shape of a registered widget: the target value as a string, a check whether it
		/// must be applied, and the write itself.
		/// </summary>
		private abstract class Info
		{
			public string parameter;

			/// <summary>
			/// Update asks this twice per run: once to pick the objects that fade, and again right
			/// before writing. A widget only gets its value written if the second call is true.
			/// </summary>
			public abstract bool NeedUpdate();

			public abstract void Update();

			public abstract GameObject gameObject
			{
				get;
			}
		}

		/// <summary>
		/// Typed base for widgets held as a MonoBehaviour; gameObject yields null once the
		/// component is destroyed or missing, which makes Update skip it.
		/// </summary>
		private abstract class Info<T> : RalreVoManager.InfoUpdater.Info where T : MonoBehaviour
		{
			public T element;

			public override GameObject gameObject
			{
				get
				{
					if (!(this.element == null))
					{
						return this.element.gameObject;
					}
					return null;
				}
			}

			public Info(T e, string p)
			{
				this.element = e;
				this.parameter = p;
			}
		}

		private class InfoText : RalreVoManager.InfoUpdater.Info<SpriteText>
		{
			public InfoText(SpriteText e, string p)
				: base(e, p)
			{
			}

			public override bool NeedUpdate()
			{
				// True only for a live text whose current text differs from the target, so an
				// unchanged label is neither faded nor rewritten.
				return !(this.element == null) && !(this.element.text == base.parameter);
			}

			public override void Update()
			{
				if (!(this.element == null))
				{
					this.element.Text = base.parameter;
				}
			}
		}

		private class InfoLocalized : RalreVoManager.InfoUpdater.Info<IgLocalized>
		{
			public InfoLocalized(IgLocalized e, string p)
				: base(e, p)
			{
			}

			public override bool NeedUpdate()
			{
				// Compares the component's current tag with the target string; applying wraps the
				// string in an IgLocalizationTag.
				return !(this.element == null) && !(this.element.tag == base.parameter);
			}

			public override void Update()
			{
				if (!(this.element == null))
				{
					this.element.Localize(new IgLocalizationTag(base.parameter));
				}
			}
		}

		private class InfoIcon : RalreVoManager.InfoUpdater.Info<IgAutoSetupIcon>
		{
			public InfoIcon(IgAutoSetupIcon e, string p)
				: base(e, p)
			{
			}

			public override bool NeedUpdate()
			{
				// No change when the current icontag already equals the target.
				return !(this.element == null) && !(this.element.icontag == base.parameter);
			}

			public override void Update()
			{
				if (!(this.element == null))
				{
					this.element.SetupIcon(base.parameter);
				}
			}
		}

		private class InfoPackedSprite : RalreVoManager.InfoUpdater.Info<PackedSprite>
		{
			public InfoPackedSprite(PackedSprite e, string p)
				: base(e, p)
			{
			}

			public override bool NeedUpdate()
			{
				// Has no current-value comparison, so a live sprite always joins the fade and has
				// SetState called with the parameter on every run.
				return !(this.element == null);
			}

			public override void Update()
			{
				if (!(this.element == null))
				{
					this.element.SetState(base.parameter);
				}
			}
		}

		private class InfoListText : RalreVoManager.InfoUpdater.Info<IgListText>
		{
			public InfoListText(IgListText e, string p)
				: base(e, p)
			{
			}

			public override bool NeedUpdate()
			{
				// Reads Text for the comparison but writes through SetString.
				return !(this.element == null) && !(this.element.Text == base.parameter);
			}

			public override void Update()
			{
				if (!(this.element == null))
				{
					this.element.SetString(base.parameter);
				}
			}
		}

		/// <summary>
		/// Wraps a raw GameObject whose parameter is a visibility flag. The exact string "true"
		/// enables its sprites, texts, renderers and colliders via SetEnableEZGUI; any other string
		/// disables them.
		/// </summary>
		private class InfoRender : RalreVoManager.InfoUpdater.Info
		{
			public GameObject element;

			public override GameObject gameObject
			{
				get
				{
					return this.element;
				}
			}

			public InfoRender(GameObject e, string p)
			{
				this.element = e;
				this.parameter = p;
			}

			public override bool NeedUpdate()
			{
				// Like the packed-sprite case, any live object is always treated as changed.
				return this.element != null;
			}

			public override void Update()
			{
				RalreVoManager.SetEnableEZGUI(this.element, base.parameter == "true");
			}
		}

		/// <summary>
		/// Registered widgets in registration order; null until the first AddElement, in which case
		/// Update takes the no-element path.
		/// </summary>
		private RalreVoManager.InfoUpdater.Info[] elements;

		public Action onStartShow;

		public Action onStartFade;

		public Action onEndShow;

		public Action onEndFade;

		public Action onUpdate;

		/// <summary>
		/// Fade targets keep RGB at white and only drive alpha: 0 for the fade-out, 1 for the
		/// fade-in.
		/// </summary>
		private static readonly Color colorFade = new Color(1f, 1f, 1f, 0f);

		private static readonly Color colorShow = new Color(1f, 1f, 1f, 1f);

		/// <summary>
		/// Each overload wraps the component and its target value in the matching Info subclass and
		/// passes it to IgUtils.ArrayAppend on elements. The overload chosen by the argument's
		/// static type decides how the value is later compared and applied.
		/// </summary>
		public void AddElement(SpriteText e, string p)
		{
			IgUtils.ArrayAppend<RalreVoManager.InfoUpdater.Info>(ref this.elements, new RalreVoManager.InfoUpdater.InfoText(e, p));
		}

		public void AddElement(IgLocalized e, string p)
		{
			IgUtils.ArrayAppend<RalreVoManager.InfoUpdater.Info>(ref this.elements, new RalreVoManager.InfoUpdater.InfoLocalized(e, p));
		}

		public void AddElement(IgAutoSetupIcon e, string p)
		{
			IgUtils.ArrayAppend<RalreVoManager.InfoUpdater.Info>(ref this.elements, new RalreVoManager.InfoUpdater.InfoIcon(e, p));
		}

		public void AddElement(GameObject e, string p)
		{
			IgUtils.ArrayAppend<RalreVoManager.InfoUpdater.Info>(ref this.elements, new RalreVoManager.InfoUpdater.InfoRender(e, p));
		}

		public void AddElement(PackedSprite e, string p)
		{
			IgUtils.ArrayAppend<RalreVoManager.InfoUpdater.Info>(ref this.elements, new RalreVoManager.InfoUpdater.InfoPackedSprite(e, p));
		}

		public void AddElement(IgListText e, string p)
		{
			IgUtils.ArrayAppend<RalreVoManager.InfoUpdater.Info>(ref this.elements, new RalreVoManager.InfoUpdater.InfoListText(e, p));
		}

		/// <summary>
		/// Input is locked for the whole run. A negative duration becomes 0.3 seconds and is used
		/// for both the fade-out and the fade-in; zero is kept. With no elements the callbacks
		/// still fire in the order onStartFade, onEndFade, onUpdate, onStartShow, onEndShow,
		/// separated by plain waits of duration seconds.
		/// </summary>
		public IEnumerator Update(float duration, bool notfade, bool activate)
		{
			UIManager.instance.LockInput();
			if (duration < 0f)
			{
				duration = 0.3f;
			}
			if (this.elements == null || this.elements.Length == 0)
			{
				yield return null;
				if (this.onStartFade != null)
				{
					this.onStartFade();
				}
				yield return new WaitForSeconds(duration);
				if (this.onEndFade != null)
				{
					this.onEndFade();
				}
				yield return null;
				if (this.onUpdate != null)
				{
					this.onUpdate();
				}
				yield return null;
				if (this.onStartShow != null)
				{
					this.onStartShow();
				}
				yield return new WaitForSeconds(duration);
				if (this.onEndShow != null)
				{
					this.onEndShow();
				}
				yield return null;
				UIManager.instance.UnlockInput();
			}
			else
			{
				// One transition object drives both passes; the hash code keeps its name distinct
				// per updater instance. Sprite alpha and text alpha are separate animation
				// elements, so both kinds of renderer fade together.
				EZTransition transition = new EZTransition("RalreVoManagerUpdater_" + this.GetHashCode());
				AnimParams fadeSprite = transition.AddElement(EZAnimation.ANIM_TYPE.FadeSpriteAlpha);
				AnimParams fadeText = transition.AddElement(EZAnimation.ANIM_TYPE.FadeTextAlpha);
				this.SetAnimationParameters(fadeSprite, duration, false);
				this.SetAnimationParameters(fadeText, duration, false);
				// Every transform under each changing widget becomes a sub-subject, including
				// inactive ones. The set of GameObject hash codes stops a child shared by two
				// widgets, or by nested widgets, from being added twice.
				HashSet<int> hashes = new HashSet<int>();
				for (int i = 0; i < this.elements.Length; i++)
				{
					RalreVoManager.InfoUpdater.Info e = this.elements[i];
					if (e != null && e.NeedUpdate())
					{
						GameObject target = e.gameObject;
						if (!(target == null))
						{
							Transform[] trs = target.GetComponentsInChildren<Transform>(true);
							foreach (Transform tr in trs)
							{
								int hc = tr.gameObject.GetHashCode();
								if (!hashes.Contains(hc))
								{
									hashes.Add(hc);
									transition.AddSubSubject(tr.gameObject);
								}
							}
						}
					}
				}
				// When notfade is set these frame waits are skipped, so the fade-out, the
				// callbacks and the writes can all happen within the same frame.
				if (!notfade)
				{
					yield return null;
				}
				if (this.onStartFade != null)
				{
					this.onStartFade();
					if (!notfade)
					{
						yield return null;
					}
				}
				// With notfade the fade-out is started and StopSafe is called right after, without
				// waiting on it; the fade-in below still runs for the full duration.
				transition.Start();
				if (notfade)
				{
					transition.StopSafe();
				}
				if (!notfade)
				{
					// One frame passes before IsRunning is polled, after which the loop waits for
					// the fade-out to finish.
					yield return null;
					while (transition.IsRunning())
					{
						yield return null;
					}
				}
				if (this.onEndFade != null)
				{
					this.onEndFade();
					if (!notfade)
					{
						yield return null;
					}
				}
				// Values are written only after the fade-out has finished. With activate set, each
				// target hierarchy is activated first, so widgets switched off with SetActive
				// become visible for the fade-in.
				for (int i = 0; i < this.elements.Length; i++)
				{
					RalreVoManager.InfoUpdater.Info e2 = this.elements[i];
					if (e2 != null && e2.NeedUpdate())
					{
						GameObject target2 = e2.gameObject;
						if (target2 != null)
						{
							if (activate)
							{
								Util.SetActiveRecursivelySafe(target2, true);
							}
							e2.Update();
						}
					}
				}
				if (this.onUpdate != null)
				{
					this.onUpdate();
				}
				yield return null;
				if (this.onStartShow != null)
				{
					this.onStartShow();
					yield return null;
				}
				// The same parameter objects are switched to the opaque colour and the transition
				// restarted. The fade-in therefore covers exactly the subjects collected earlier,
				// including a widget whose write made NeedUpdate false.
				this.SetAnimationParameters(fadeSprite, duration, true);
				this.SetAnimationParameters(fadeText, duration, true);
				transition.Start();
				yield return null;
				while (transition.IsRunning())
				{
					yield return null;
				}
				if (this.onEndShow != null)
				{
					this.onEndShow();
					yield return null;
				}
				// Input is released only after onEndShow, so every callback runs while input is
				// still locked.
				UIManager.instance.UnlockInput();
			}
		}

		/// <summary>
		/// Sets an AnimParams to animate in To mode toward the fade or show colour over d seconds.
		/// </summary>
		private void SetAnimationParameters(AnimParams ap, float d, bool show)
		{
			ap.duration = d;
			ap.mode = EZAnimation.ANIM_MODE.To;
			ap.color = ((!show) ? RalreVoManager.InfoUpdater.colorFade : RalreVoManager.InfoUpdater.colorShow);
		}
	}

	/// <summary>
	/// Reference width used by the Scale property.
	/// </summary>
	public static int defWidth = 1024;

	public RalreVoManager.SoundClick[] clicks;

	public GameObject trash;

	private List<RalreVoManager.GOD> objects_to_destroy;

	/// <summary>
	/// Default events for AddInput: a tap or a release counts as a click.
	/// </summary>
	public static POINTER_INFO.INPUT_EVENT[] sinvokes = new POINTER_INFO.INPUT_EVENT[2]
	{
		POINTER_INFO.INPUT_EVENT.TAP,
		POINTER_INFO.INPUT_EVENT.RELEASE
	};

	/// <summary>
	/// Tag marking an object queued for destruction; DestroyGameObject sets it and
	/// SetEnableEZGUI(MonoBehaviour) and SetUnclip skip objects carrying it.
	/// </summary>
	public static readonly string destroyTag = "DEST";

	private Material sharedMaterial;

	/// <summary>
	/// Texture currently loaded by LoadTextureAsset and shown on linkSprite; kept so the next load
	/// or UnloadTexture can detach and unload it.
	/// </summary>
	[HideInInspector]
	public Texture2D linkTexture;

	private SpriteRoot linkSprite;

	public Action loadTextureComplete;

	private float _timeScale = 1f;

	/// <summary>
	/// Base delay in seconds for DestroyGameObject without an explicit time.
	/// </summary>
	private float time_to_destroy = 0.5f;

	private string socPicPath = "SocialPictures/";

	/// <summary>
	/// Escape state seen in the previous unblocked Update, used to fire OnPressBack once per press.
	/// </summary>
	private bool wasPressedBack;

	private List<UIScrollList> listOfScroll;

	private List<RalreVoManager.IsScrollingDelegate> listOfScrollDelegate;

	/// <summary>
	/// Half the screen height rescaled to the defWidth reference width, rounded to a whole number.
	/// For a 1024x768 screen, 768 * 1024 / (2 * 1024) = 384.
	/// </summary>
	public float Scale
	{
		get
		{
			return (float)Mathf.RoundToInt(Screen.height * RalreVoManager.defWidth / (2f * Screen.width));
		}
	}

	public event Action OnPressBack;

	/// <summary>
	/// Scales the sprite so its width spans the orthographic view width. With orthographicSize 384,
	/// width 1024 and a 1024x768 screen, 2 * 384 * 1024 / (1024 * 768) = 1; delta is then added to
	/// that.
	/// </summary>
	public void SetSpriteScale(SpriteRoot sr, float delta = 0f)
	{
		float width = sr.width;
		float orthographicSize = sr.RenderCamera.orthographicSize;
		float scale = 2f * orthographicSize * Screen.width / (width * Screen.height) + delta;
		sr.gameObject.transform.localScale = new Vector3(scale, scale, 1f);
	}

	/// <summary>
	/// Setting the value also writes Time.timeScale; OnDestroy resets it to 1 so a destroyed
	/// manager leaves the global time scale at normal speed.
	/// </summary>
	public float TimeScale
	{
		get
		{
			return this._timeScale;
		}
		set
		{
			this._timeScale = value;
			Time.timeScale = this._timeScale;
		}
	}

	/// <summary>
	/// True for upward motion that is steep enough: delta.y must be positive, and either x is
	/// within 0.001 of zero or |y/x| exceeds tan. With tan 1, (1, 2) gives 2 and counts; (2, 1)
	/// gives 0.5 and does not.
	/// </summary>
	public bool IsUp(Vector3 delta, float tan)
	{
		if ((double)delta.y <= 0.0)
		{
			return false;
		}
		if ((double)delta.x < 0.001 && (double)delta.x > -0.001)
		{
			return true;
		}
		float slope = (float)((double)delta.y / (double)delta.x);
		if ((double)slope > (double)tan || (double)slope < (double)(0f - tan))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Mirror of IsUp on the horizontal axis: delta.x must be positive, and either y is within
	/// 0.001 of zero or |x/y| exceeds tan. With tan 1, (2, 1) counts and (1, 2) does not.
	/// </summary>
	public bool IsRight(Vector3 delta, float tan)
	{
		if ((double)delta.x <= 0.0)
		{
			return false;
		}
		if ((double)delta.y < 0.001 && (double)delta.y > -0.001)
		{
			return true;
		}
		float ratio = (float)((double)delta.x / (double)delta.y);
		if ((double)ratio > (double)tan || (double)ratio < (double)(0f - tan))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same test as IsUp for negative delta.y; a delta with y exactly 0 is neither up nor down.
	/// </summary>
	public bool IsDown(Vector3 delta, float tan)
	{
		if ((double)delta.y >= 0.0)
		{
			return false;
		}
		if ((double)delta.x < 0.001 && (double)delta.x > -0.001)
		{
			return true;
		}
		float slope = (float)((double)delta.y / (double)delta.x);
		if ((double)slope > (double)tan || (double)slope < (double)(0f - tan))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Applies the stored GUI sound volume to the click sources once at startup.
	/// </summary>
	private void Start()
	{
		this.SetGUISoundVolume(IgSingletonClassic<IgGameOptions>.instance.guiSoundVolume);
	}

	public override void OnDestroy()
	{
		this.TimeScale = 1f;
		base.OnDestroy();
	}

	/// <summary>
	/// Registers a scroll list for IsScrollingList; duplicates are ignored.
	/// </summary>
	public void AddScroll(UIScrollList sc)
	{
		if (this.listOfScroll == null)
		{
			this.listOfScroll = new List<UIScrollList>();
			this.listOfScroll.Add(sc);
		}
		else if (!this.listOfScroll.Contains(sc))
		{
			this.listOfScroll.Add(sc);
		}
	}

	/// <summary>
	/// Registers a custom scrolling check; null delegates and ones already registered, by delegate
	/// equality, are ignored.
	/// </summary>
	public void AddScroll(RalreVoManager.IsScrollingDelegate del)
	{
		if (del != null)
		{
			if (this.listOfScrollDelegate == null)
			{
				this.listOfScrollDelegate = new List<RalreVoManager.IsScrollingDelegate>();
				this.listOfScrollDelegate.Add(del);
			}
			else if (!this.listOfScrollDelegate.Contains(del))
			{
				this.listOfScrollDelegate.Add(del);
			}
		}
	}

	/// <summary>
	/// True as soon as any registered list that is non-null, active and scrolling is found, or any
	/// registered delegate returns true. False when nothing is registered.
	/// </summary>
	public bool IsScrollingList()
	{
		if (this.listOfScroll != null && this.listOfScroll.Count != 0)
		{
			for (int i = 0; i < this.listOfScroll.Count; i++)
			{
				if (!(this.listOfScroll[i] == null) && this.listOfScroll[i].IsScrolling && Util.IsActiveSafe(this.listOfScroll[i].gameObject))
				{
					return true;
				}
			}
		}
		if (this.listOfScrollDelegate != null && this.listOfScrollDelegate.Count != 0)
		{
			for (int i = 0; i < this.listOfScrollDelegate.Count; i++)
			{
				if (this.listOfScrollDelegate[i] != null && this.listOfScrollDelegate[i]())
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Calls AllActionsToNull on every UIPanel under parent, inactive ones included.
	/// </summary>
	public void DeletePanelsActions(GameObject parent)
	{
		UIPanel[] componentsInChildren = parent.GetComponentsInChildren<UIPanel>(true);
		if (componentsInChildren != null && componentsInChildren.Length != 0)
		{
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				componentsInChildren[i].AllActionsToNull();
			}
		}
	}

	public static void SetStatePanels(UIPanel[] panels, bool bringin, bool immediate = false)
	{
		if (panels != null && panels.Length != 0)
		{
			for (int i = 0; i < panels.Length; i++)
			{
				RalreVoManager.SetStatePanel(panels[i], bringin, immediate);
			}
		}
	}

	/// <summary>
	/// Null panels are ignored. In the animated case, a panel already running a bring-in is not
	/// brought in again, and one already running a dismissal is not dismissed again, so repeated
	/// calls do not restart its animation. A panel transitioning the other way is sent the new
	/// command.
	/// </summary>
	public static void SetStatePanel(UIPanel panel, bool bringin, bool immediate = false)
	{
		if (!(panel == null))
		{
			if (immediate)
			{
				if (bringin)
				{
					panel.BringInImmediate();
				}
				else
				{
					panel.DismissImmediate();
				}
			}
			else
			{
				if (bringin && (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.BringInBack && panel.prevMode != UIPanelManager.SHOW_MODE.BringInForward)))
				{
					panel.BringIn();
				}
				if (!bringin && (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.DismissBack && panel.prevMode != UIPanelManager.SHOW_MODE.DismissForward)))
				{
					panel.Dismiss();
				}
			}
		}
	}

	/// <summary>
	/// Refreshes one panel: dismisses it with animation and waits for its dismissal time. It then
	/// runs act, snaps the panel out and brings it back in animated.
	/// </summary>
	public static void UpdateStatePanel(UIPanel panel, Action act)
	{
		RalreVoManager.SetStatePanels(new UIPanel[1]
		{
			panel
		}, false, false, delegate
		{
			if (act != null)
			{
				act();
			}
			RalreVoManager.SetStatePanel(panel, false, true);
			RalreVoManager.SetStatePanel(panel, true, false);
		});
	}

	/// <summary>
	/// Runs action after the panels have had time to finish. Immediate or empty input calls it
	/// right away. Otherwise the wait is the longest delay plus duration among the transitions
	/// actually started, so dismissals of 0.3 and 0.5 seconds give 0.5. If no panel started, the
	/// wait is 0 seconds.
	/// </summary>
	public static void SetStatePanels(UIPanel[] panels, bool bringin, bool immediate, Action action)
	{
		if (immediate || panels == null || panels.Length == 0)
		{
			RalreVoManager.SetStatePanels(panels, bringin, immediate);
			if (action != null)
			{
				action();
			}
		}
		else if (action == null)
		{
			RalreVoManager.SetStatePanels(panels, bringin, immediate);
		}
		else
		{
			float longest = 0f;
			for (int i = 0; i < panels.Length; i++)
			{
				if (!(panels[i] == null))
				{
					UIPanel panel = panels[i];
					if (bringin && (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.BringInBack && panel.prevMode != UIPanelManager.SHOW_MODE.BringInForward)))
					{
						float bringInTime = RalreVoManager.GetTransitionTime(panel.GetTransition(UIPanelManager.SHOW_MODE.BringInForward));
						if (bringInTime > longest)
						{
							longest = bringInTime;
						}
						panel.BringIn();
					}
					if (!bringin && (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.DismissBack && panel.prevMode != UIPanelManager.SHOW_MODE.DismissForward)))
					{
						float dismissTime = RalreVoManager.GetTransitionTime(panel.GetTransition(UIPanelManager.SHOW_MODE.DismissForward));
						if (dismissTime > longest)
						{
							longest = dismissTime;
						}
						panel.Dismiss();
					}
				}
			}
			RadicalRoutine radicalRoutine = RadicalRoutine.Create(RalreVoManager.WaitAction(longest, action));
			radicalRoutine.dontSerialize = true;
			radicalRoutine.Run();
		}
	}

	/// <summary>
	/// Input is locked throughout when a UIManager exists. With timing set, the coroutine first
	/// waits the longest transition time as in SetStatePanels. It then always polls every panel
	/// until it stops transitioning, and unlocks one frame later.
	/// </summary>
	public static IEnumerator SetStatePanelsCoroutine(UIPanel[] panels, bool bringin, bool immediate, bool timing)
	{
		if (UIManager.IsInstantiated)
		{
			UIManager.instance.LockInput();
		}
		if (immediate)
		{
			RalreVoManager.SetStatePanels(panels, bringin, immediate);
			yield return null;
			if (UIManager.IsInstantiated)
			{
				UIManager.instance.UnlockInput();
			}
		}
		else
		{
			float t = 0f;
			for (int i = 0; i < panels.Length; i++)
			{
				if (!(panels[i] == null))
				{
					UIPanel panel = panels[i];
					if (bringin && (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.BringInBack && panel.prevMode != UIPanelManager.SHOW_MODE.BringInForward)))
					{
						if (timing)
						{
							float bringInTime = RalreVoManager.GetTransitionTime(panel.GetTransition(UIPanelManager.SHOW_MODE.BringInForward));
							if (bringInTime > t)
							{
								t = bringInTime;
							}
						}
						panel.BringIn();
					}
					if (!bringin && (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.DismissBack && panel.prevMode != UIPanelManager.SHOW_MODE.DismissForward)))
					{
						if (timing)
						{
							float dismissTime = RalreVoManager.GetTransitionTime(panel.GetTransition(UIPanelManager.SHOW_MODE.DismissForward));
							if (dismissTime > t)
							{
								t = dismissTime;
							}
						}
						panel.Dismiss();
					}
				}
			}
			yield return null;
			if (timing)
			{
				yield return RalreVoManager.WaitAction(t, null);
			}
			for (int i = 0; i < panels.Length; i++)
			{
				if (!(panels[i] == null))
				{
					while (panels[i].IsTransitioning)
					{
						yield return null;
					}
				}
			}
			yield return null;
			if (UIManager.IsInstantiated)
			{
				UIManager.instance.UnlockInput();
			}
		}
	}

	/// <summary>
	/// Longest delay plus duration over the transition's animation parameters, or 0 for a missing
	/// transition or none. Parameters (0.1, 0.3) and (0, 0.35) give 0.4.
	/// </summary>
	private static float GetTransitionTime(EZTransition trans)
	{
		float result = 0f;
		if (trans == null)
		{
			return result;
		}
		AnimParams[] animParams = trans.animParams;
		if (animParams == null || animParams.Length == 0)
		{
			return result;
		}
		for (int i = 0; i < animParams.Length; i++)
		{
			if (animParams[i] != null)
			{
				float length = animParams[i].delay + animParams[i].duration;
				if (length > result)
				{
					result = length;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Keeps input locked while waiting, so nothing can be pressed between the transition and the
	/// action. WaitForSeconds uses scaled time, so a changed TimeScale stretches or shortens the
	/// wait.
	/// </summary>
	private static IEnumerator WaitAction(float time, Action action)
	{
		if (UIManager.IsInstantiated)
		{
			UIManager.instance.LockInput();
		}
		yield return new WaitForSeconds(time);
		if (action != null)
		{
			action();
		}
		if (UIManager.IsInstantiated)
		{
			UIManager.instance.UnlockInput();
		}
	}

	/// <summary>
	/// Calls UpdateAlign on every IgPlacement under parent, inactive ones included.
	/// </summary>
	public void SetPlacements(GameObject parent)
	{
		if (!(parent == null))
		{
			IgPlacement[] componentsInChildren = parent.GetComponentsInChildren<IgPlacement>(true);
			if (componentsInChildren != null && componentsInChildren.Length != 0)
			{
				for (int i = 0; i < componentsInChildren.Length; i++)
				{
					componentsInChildren[i].UpdateAlign();
				}
			}
		}
	}

	/// <summary>
	/// Uses the default tap/release events and rejects clicks while a list scrolls.
	/// </summary>
	public void AddInput(IUIObject obj, Action act)
	{
		this.AddInput(RalreVoManager.sinvokes, obj, act, true);
	}

	public void AddInput(IUIObject obj, Action act, bool notscroll)
	{
		this.AddInput(RalreVoManager.sinvokes, obj, act, notscroll);
	}

	/// <summary>
	/// Nothing is registered when any argument is missing. The handler captures invokes and
	/// notscroll, so the events checked are fixed at registration.
	/// </summary>
	public void AddInput(POINTER_INFO.INPUT_EVENT[] invokes, IUIObject obj, Action act, bool notscroll)
	{
		if (invokes != null && invokes.Length != 0 && obj != null && act != null)
		{
			obj.AddInputDelegate(delegate(ref POINTER_INFO ptr)
			{
				if (this.IsButtonClick(invokes, ref ptr, obj, notscroll))
				{
					act();
				}
			});
		}
	}

	/// <summary>
	/// A pointer event is a click only if its type is in invokes and, when notscroll is set, no
	/// registered list is scrolling. It must also end over the object it started on, so targetObj
	/// must equal a non-null pressObject. obj is only checked for null.
	/// </summary>
	public bool IsButtonClick(POINTER_INFO.INPUT_EVENT[] invokes, ref POINTER_INFO ptr, IUIObject obj, bool notscroll = true)
	{
		if (invokes != null && obj != null)
		{
			bool listed = false;
			for (int i = 0; i < invokes.Length; i++)
			{
				if (invokes[i] == ptr.evt)
				{
					listed = true;
					break;
				}
			}
			if (!listed || (notscroll && this.IsScrollingList()) || ptr.pressObject == null || ptr.targetObj != ptr.pressObject)
			{
				return false;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Each configured source that is idle, or each one when now is set, is stopped first. Only
	/// entries whose click matches and whose volume is above float.Epsilon are then played. With
	/// now set, other click sounds are cut off; with now unset, a source still playing, even the
	/// requested one, is left alone.
	/// </summary>
	public void PlaySoundClick(RalreVoManager.CLICKS click, bool now)
	{
		if (this.clicks != null && this.clicks.Length != 0)
		{
			for (int i = 0; i < this.clicks.Length; i++)
			{
				if (!(this.clicks[i].source == null) && (now || !this.clicks[i].source.isPlaying))
				{
					this.clicks[i].source.Stop();
					if (this.clicks[i].click == click && this.clicks[i].source.volume > float.Epsilon)
					{
						this.clicks[i].source.Play();
					}
				}
			}
		}
	}

	/// <summary>
	/// Maps val onto a volume as min + val / (max - min) from the game options; min 0, max 10 and
	/// val 5 give 0.5. ignoreListenerVolume keeps the AudioListener's global volume from scaling
	/// these sources.
	/// </summary>
	public void SetGUISoundVolume(int val)
	{
		if (this.clicks != null && this.clicks.Length != 0)
		{
			float volume = IgSingletonClassic<IgGameOptions>.instance.guiSoundVolumeMin + (float)val / (float)(IgSingletonClassic<IgGameOptions>.instance.guiSoundVolumeMax - IgSingletonClassic<IgGameOptions>.instance.guiSoundVolumeMin);
			for (int i = 0; i < this.clicks.Length; i++)
			{
				if (!(this.clicks[i].source == null))
				{
					this.clicks[i].source.ignoreListenerVolume = true;
					this.clicks[i].source.volume = volume;
				}
			}
		}
	}

	/// <summary>
	/// Plays immediately, cutting off other click sounds.
	/// </summary>
	public void PlaySoundClick(RalreVoManager.CLICKS click)
	{
		this.PlaySoundClick(click, true);
	}

	/// <summary>
	/// Uses the same volume mapping as SetGUISoundVolume with the current option value. The source
	/// is always stopped, and restarted only when the volume is at least float.Epsilon.
	/// </summary>
	public static void PlayGUIAudioSource(AudioSource source)
	{
		if (!(source == null) && !(source.clip == null))
		{
			source.ignoreListenerVolume = true;
			float volume = IgSingletonClassic<IgGameOptions>.i.guiSoundVolumeMin + (float)IgSingletonClassic<IgGameOptions>.i.guiSoundVolume / (float)(IgSingletonClassic<IgGameOptions>.i.guiSoundVolumeMax - IgSingletonClassic<IgGameOptions>.i.guiSoundVolumeMin);
			source.volume = volume;
			source.Stop();
			if (!(float.Epsilon > volume))
			{
				source.Play();
			}
		}
	}

	/// <summary>
	/// Keeps the button's height and sets the width from the first frame's pixel aspect, height
	/// over width. A 512x256 texture with frame uvs of width 0.5 and height 0.25 gives 64 / 256 =
	/// 0.25, so height 32 yields width 128. Without a texture the uv sizes alone are used, and both
	/// sizes are truncated to whole numbers.
	/// </summary>
	public void SetProporcionalSize(UIStateToggleBtn btn)
	{
		if (!(btn == null))
		{
			float texWidth = 1f;
			float texHeight = 1f;
			if (btn.renderer != null && btn.renderer.sharedMaterial != null && btn.renderer.sharedMaterial.mainTexture != null)
			{
				texWidth = (float)btn.renderer.sharedMaterial.mainTexture.width;
				texHeight = (float)btn.renderer.sharedMaterial.mainTexture.height;
			}
			float ratio = texHeight * btn.states[btn.StateNum].spriteFrames[0].uvs.height / (texWidth * btn.states[btn.StateNum].spriteFrames[0].uvs.width);
			if (!Mathf.Approximately(0f, ratio))
			{
				btn.SetSize((float)(int)(btn.height / ratio), (float)(int)btn.height);
			}
		}
	}

	/// <summary>
	/// Same computation as the button overload, using the first frame of the current animation.
	/// </summary>
	public void SetProporcionalSize(PackedSprite pd)
	{
		if (!(pd == null))
		{
			float texWidth = 1f;
			float texHeight = 1f;
			if (pd.renderer != null && pd.renderer.sharedMaterial != null && pd.renderer.sharedMaterial.mainTexture != null)
			{
				texWidth = (float)pd.renderer.sharedMaterial.mainTexture.width;
				texHeight = (float)pd.renderer.sharedMaterial.mainTexture.height;
			}
			float ratio = texHeight * pd.States[pd.CurAnimIndex].spriteFrames[0].uvs.height / (texWidth * pd.States[pd.CurAnimIndex].spriteFrames[0].uvs.width);
			if (!Mathf.Approximately(0f, ratio))
			{
				pd.SetSize((float)(int)(pd.height / ratio), (float)(int)pd.height);
			}
		}
	}

	public void SetSpriteRootDimensionsToZero(SpriteRoot sr)
	{
		if (!(sr == null))
		{
			sr.SetSize(0f, 0f);
		}
	}

	public void SetSpriteRootDimensionsToZero(SpriteRoot[] sr)
	{
		this.SetSpriteRootDimensionsToZero(sr, null);
	}

	/// <summary>
	/// Collapses every sprite except the one equal to xor to zero size; the single-array overload
	/// passes null for xor.
	/// </summary>
	public void SetSpriteRootDimensionsToZero(SpriteRoot[] sr, SpriteRoot xor)
	{
		if (sr != null && sr.Length != 0)
		{
			for (int i = 0; i < sr.Length; i++)
			{
				if (sr[i] != xor)
				{
					sr[i].SetSize(0f, 0f);
				}
			}
		}
	}

	/// <summary>
	/// Skips objects tagged destroyTag, so queued destructions are not re-enabled.
	/// </summary>
	public static void SetEnableEZGUI(MonoBehaviour parent, bool _enabled)
	{
		if (!(parent == null) && !(parent.gameObject == null) && !(parent.tag == RalreVoManager.destroyTag))
		{
			RalreVoManager.SetEnableEZGUI(parent.gameObject, _enabled);
		}
	}

	public static void SetEnableEZGUI(GameObject parent, bool _enabled)
	{
		RalreVoManager.SetEnableEZGUI(parent, _enabled, false);
	}

	/// <summary>
	/// Sets enabled on every SpriteRoot, SpriteText, MeshRenderer and BoxCollider in the hierarchy,
	/// inactive ones included. With setActive, the hierarchy is activated before enabling and
	/// deactivated after disabling.
	/// </summary>
	public static void SetEnableEZGUI(GameObject parent, bool _enabled, bool setActive)
	{
		if (!(parent == null))
		{
			if (setActive && _enabled)
			{
				Util.SetActiveRecursivelySafe(parent, true);
			}
			BoxCollider[] colliders = parent.GetComponentsInChildren<BoxCollider>(true);
			SpriteRoot[] sprites = parent.GetComponentsInChildren<SpriteRoot>(true);
			SpriteText[] texts = parent.GetComponentsInChildren<SpriteText>(true);
			if (sprites != null && sprites.Length > 0)
			{
				for (int i = 0; i < sprites.Length; i++)
				{
					sprites[i].enabled = _enabled;
				}
			}
			if (texts != null && texts.Length > 0)
			{
				for (int i = 0; i < texts.Length; i++)
				{
					texts[i].enabled = _enabled;
				}
			}
			MeshRenderer[] renderers = parent.GetComponentsInChildren<MeshRenderer>(true);
			if (renderers != null && renderers.Length > 0)
			{
				for (int i = 0; i < renderers.Length; i++)
				{
					renderers[i].enabled = _enabled;
				}
			}
			if (colliders != null && colliders.Length > 0)
			{
				for (int i = 0; i < colliders.Length; i++)
				{
					colliders[i].enabled = _enabled;
				}
			}
			if (setActive && !_enabled)
			{
				Util.SetActiveRecursivelySafe(parent, false);
			}
		}
	}

	public static void SetEnableEZGUI(GameObject[] parents, bool _enabled, bool setActive)
	{
		if (parents != null && parents.Length != 0)
		{
			for (int i = 0; i < parents.Length; i++)
			{
				RalreVoManager.SetEnableEZGUI(parents[i], _enabled, setActive);
			}
		}
	}

	public static void SetEnableEZGUI(GameObject[] parents, bool _enabled)
	{
		RalreVoManager.SetEnableEZGUI(parents, _enabled, false);
	}

	/// <summary>
	/// Points every scroll list and every IUseCamera component under obj, inactive ones included,
	/// at cam. Scroll lists, sprites and texts have their automatic camera flags turned off, and
	/// SpriteRoot and SpriteText have Start run again before SetCamera.
	/// </summary>
	public static void SetRenderCamera(GameObject obj, Camera cam)
	{
		foreach (UIScrollList scrollList in obj.GetComponentsInChildren<UIScrollList>(true))
		{
			scrollList.renderCamera = cam;
			scrollList.UseAutoRenderCamera = false;
			scrollList.UpdateCamera();
		}
		List<IUseCamera> l = new List<IUseCamera>();
		Component[] components = obj.GetComponentsInChildren<Component>(true);
		if (components != null)
		{
			foreach (Component c in components)
			{
				IUseCamera useCamera = c as IUseCamera;
				if (useCamera != null)
				{
					l.Add(useCamera);
				}
			}
		}
		using (List<IUseCamera>.Enumerator enumerator = l.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				IUseCamera current = enumerator.Current;
				SpriteRoot spriteRoot = current as SpriteRoot;
				if (spriteRoot != null)
				{
					spriteRoot.useAutoRenderCam = false;
					spriteRoot.Start();
				}
				SpriteText spriteText = current as SpriteText;
				if (spriteText != null)
				{
					spriteText.useAutoRenderCam = false;
					spriteText.Start();
				}
				current.SetCamera(cam);
			}
		}
	}

	/// <summary>
	/// First T found in parent or its children, inactive ones included, or null.
	/// </summary>
	public static T GetComponent<T>(GameObject parent) where T : Component
	{
		if (parent == null)
		{
			return (T)null;
		}
		T[] componentsInChildren = parent.GetComponentsInChildren<T>(true);
		if (componentsInChildren == null || componentsInChildren.Length == 0)
		{
			return (T)null;
		}
		return componentsInChildren[0];
	}

	/// <summary>
	/// First T whose GameObject is named cname, or null.
	/// </summary>
	public static T GetComponent<T>(GameObject parent, string cname) where T : Component
	{
		if (parent == null)
		{
			return (T)null;
		}
		T[] componentsInChildren = parent.GetComponentsInChildren<T>(true);
		if (componentsInChildren == null || componentsInChildren.Length == 0)
		{
			return (T)null;
		}
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			if (componentsInChildren[i].gameObject.name == cname)
			{
				return componentsInChildren[i];
			}
		}
		return (T)null;
	}

	/// <summary>
	/// Result slots line up with cnames: slot k holds a T whose GameObject is named cnames[k], or
	/// null if none matches. When several objects share a name, the last one found fills the slot.
	/// A name repeated in cnames only fills its first slot.
	/// </summary>
	public static T[] GetComponent<T>(GameObject parent, params string[] cnames) where T : Component
	{
		if (cnames == null)
		{
			return null;
		}
		if (parent == null)
		{
			return null;
		}
		T[] result = new T[cnames.Length];
		T[] componentsInChildren = parent.GetComponentsInChildren<T>(true);
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			int index = Array.FindIndex(cnames, (string obj) => obj == componentsInChildren[i].gameObject.name);
			if (index != -1)
			{
				result[index] = componentsInChildren[i];
			}
		}
		return result;
	}

	/// <summary>
	/// The default delay grows with the queue: 0.5 seconds times the queued count divided by 5,
	/// with a factor of at least 1. With 12 queued, 12 / 5 = 2 gives 1 second; with 4 queued the
	/// delay stays 0.5.
	/// </summary>
	public void DestroyGameObject(GameObject goToDest)
	{
		this.DestroyGameObject(goToDest, this.time_to_destroy * (float)((this.objects_to_destroy == null || this.objects_to_destroy.Count / 5 == 0) ? 1 : (this.objects_to_destroy.Count / 5)));
	}

	/// <summary>
	/// Works only in play mode. The object is tagged and its sprites, texts, renderers and
	/// colliders are disabled via SetEnableEZGUI. It is then moved under trash and queued, and
	/// LateUpdate destroys it once its time has counted down.
	/// </summary>
	public void DestroyGameObject(GameObject goToDest, float time)
	{
		if (!(goToDest == null) && Application.isPlaying)
		{
			if (this.objects_to_destroy == null)
			{
				this.objects_to_destroy = new List<RalreVoManager.GOD>();
			}
			goToDest.tag = RalreVoManager.destroyTag;
            RalreVoManager.SetEnableEZGUI(goToDest, false);
			Radical.SetParent(goToDest, this.trash);
			this.objects_to_destroy.Add(new RalreVoManager.GOD
			{
				go = goToDest,
				timeToLive = time
			});
		}
	}

	/// <summary>
	/// Queues every item of the list for delayed destruction and then clears the list.
	/// </summary>
	public void DestroyListElements(UIScrollList sclist)
	{
		if (!(sclist == null) && sclist.Count != 0)
		{
			for (int i = 0; i < sclist.Count; i++)
			{
				IUIListObject item = sclist.GetItem(i);
				if (item != null)
				{
					this.DestroyGameObject(item.gameObject);
				}
			}
			sclist.ClearList(false);
		}
	}

	/// <summary>
	/// Every timer counts down by IgUtils.RealTimeStep, but only the first expired entry is
	/// destroyed each frame, so objects expiring together go one per frame. An entry whose object
	/// is already gone is just removed.
	/// </summary>
	private void LateUpdate()
	{
		if (this.objects_to_destroy != null && this.objects_to_destroy.Count > 0)
		{
			int expired = -1;
			for (int i = 0; i < this.objects_to_destroy.Count; i++)
			{
				this.objects_to_destroy[i].timeToLive -= IgUtils.RealTimeStep();
				if (expired == -1 && this.objects_to_destroy[i].timeToLive <= 0f)
				{
					expired = i;
				}
			}
			if (expired != -1)
			{
				if (this.objects_to_destroy[expired].go != null)
				{
					UnityEngine.Object.DestroyImmediate(this.objects_to_destroy[expired].go);
				}
				this.objects_to_destroy.RemoveAt(expired);
			}
		}
	}

	/// <summary>
	/// Does nothing for a null animation. Otherwise it waits delay seconds, rewinds, and stops the
	/// animation at the end of that frame.
	/// </summary>
	public IEnumerator StopAnimation(Animation anim, float delay)
	{
		if (anim != null)
		{
			yield return new WaitForSeconds(delay);
			anim.Rewind();
			yield return new WaitForEndOfFrame();
			anim.Stop();
		}
	}

	/// <summary>
	/// Assigns a to v only when they are not Equal and returns whether it did.
	/// </summary>
	public bool ChangeValue<T>(ref T v, T a)
	{
		if (!v.Equals(a))
		{
			v = a;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Reports the outcome to d whenever d is given.
	/// </summary>
	public void ChangeValue<T>(ref T v, T a, RalreVoManager.ChangeValueSuccessDelegate d)
	{
		bool changed = this.ChangeValue(ref v, a);
		if (d != null)
		{
			d(changed);
		}
	}

	/// <summary>
	/// Runs LoadTextureAsset; since that coroutine has no yield before it ends, the whole load
	/// completes inside this call.
	/// </summary>
	public void LoadTexture(SpriteRoot sprite, string id)
	{
		base.StartCoroutine(this.LoadTextureAsset(sprite, id));
	}

	/// <summary>
	/// Loads the texture from Resources under socPicPath plus id and shows it on sprite through the
	/// shared material with full UVs. The previous texture is first detached from the previously
	/// linked sprite and unloaded. Exceptions are swallowed, and loadTextureComplete is invoked
	/// once and cleared whether or not loading worked.
	/// </summary>
	private IEnumerator LoadTextureAsset(SpriteRoot sprite, string id)
	{
		try
		{
			Texture2D texture = (Texture2D)Resources.Load(this.socPicPath + id);
			if (this.linkTexture != null)
			{
				if (this.linkSprite != null && this.linkSprite.renderer != null && this.linkSprite.renderer.material != null)
				{
					this.linkSprite.renderer.material.mainTexture = null;
				}
				Resources.UnloadAsset(this.linkTexture);
			}
			this.linkSprite = sprite;
			this.linkTexture = texture;
			if (this.linkSprite != null)
			{
				if (this.sharedMaterial == null)
				{
					this.LoadSharedMaterial();
				}
				sprite.renderer.material = this.sharedMaterial;
				sprite.renderer.material.mainTexture = texture;
				sprite.SetUVs(new Rect(0f, 0f, 1f, 1f));
				sprite.UpdateUVs();
			}
		}
		catch (Exception)
		{
		}
		if (this.loadTextureComplete != null)
		{
			this.loadTextureComplete();
			this.loadTextureComplete = null;
		}
		yield break;
	}

	/// <summary>
	/// Releases the current texture the same way LoadTextureAsset does; linkSprite is kept.
	/// </summary>
	public void UnloadTexture()
	{
		if (this.linkTexture != null)
		{
			if (this.linkSprite != null && this.linkSprite.renderer != null && this.linkSprite.renderer.material != null)
			{
				this.linkSprite.renderer.material.mainTexture = null;
			}
			Resources.UnloadAsset(this.linkTexture);
			this.linkTexture = null;
		}
	}

	private void LoadSharedMaterial()
	{
		this.sharedMaterial = (Material)Resources.Load("Materials/GUI_LoadTextureMaterial");
	}

	/// <summary>
	/// Fires OnPressBack when Escape goes down and the previous unblocked check had not seen it
	/// down. While a UIManager blocks input, nothing is tracked.
	/// </summary>
	private void Update()
	{
		if (UIManager.IsInstantiated && !UIManager.instance.blockInput)
		{
			bool keyDown = Input.GetKeyDown(KeyCode.Escape);
			if (keyDown && !this.wasPressedBack && this.OnPressBack != null)
			{
				this.OnPressBack();
			}
			this.wasPressedBack = keyDown;
		}
	}

	/// <summary>
	/// Leaves every sprite and text in par with ignoreClipping equal to unclip. When unclipping,
	/// ignoreClipping is cleared before Unclip is called and set only afterward. Objects tagged
	/// destroyTag are skipped.
	/// </summary>
	public void SetUnclip(GameObject par, bool unclip)
	{
		if (!(par == null) && !(par.tag == RalreVoManager.destroyTag))
		{
			SpriteRoot[] sprites = par.GetComponentsInChildren<SpriteRoot>(true);
			if (sprites != null && sprites.Length > 0)
			{
				for (int i = 0; i < sprites.Length; i++)
				{
					if (unclip)
					{
						sprites[i].ignoreClipping = false;
						sprites[i].Unclip();
					}
					sprites[i].ignoreClipping = unclip;
				}
			}
			SpriteText[] texts = par.GetComponentsInChildren<SpriteText>(true);
			if (texts != null && texts.Length > 0)
			{
				for (int i = 0; i < texts.Length; i++)
				{
					if (unclip)
					{
						texts[i].ignoreClipping = false;
						texts[i].Unclip();
					}
					texts[i].ignoreClipping = unclip;
				}
			}
		}
	}
}
