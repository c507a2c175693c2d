/*
 * A singleton that shows queued phrases one at a time in a speech balloon. AddPhrase queues
 * phrases with increasing ids and returns a WaitPhrase, which a coroutine can wait on until that
 * phrase leaves the queue. Update runs a state machine: a waiting phrase is shown (SHOW), its
 * delay passes (WAITTAP), and then a tap with autonext or a call to Next hides it (TONEXT). When
 * the dismiss finishes the phrase is removed (NEXT), and the next phrase appears or the balloon
 * closes. While phrases are pending, notifications are disabled and BlockLock keeps the blocking
 * back object active.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class RalreVoDialog : IgSingletonMonoBehaviour<RalreVoDialog>
{
	public IgSpeechBalloon balloon;
	public GameObject back;

	int _blockLock = 0;
	/// <summary>
	/// Counts the phrases currently shown. The back object is active while the count is above zero.
	/// </summary>
	public int BlockLock { get { return _blockLock; } set { _blockLock = value; Util.SetActiveSafe(back, _blockLock > 0); } }

	/// <summary>
	/// tapInput runs on a tap that is accepted while a phrase is waiting. input runs on every
	/// pointer event on the balloon or back object.
	/// </summary>
	[HideInInspector]
	public EZInputDelegate tapInput;
	[HideInInspector]
	public EZInputDelegate input;

	struct PhraseEntry
	{
		public string text;
		public int id;
		public float delay;

		public PhraseEntry(string t, float d)
		{
			text = t;
			delay = d;
			id = 0;
		}
	}

	enum State { HIDE, SHOW, NEXT, TONEXT, WAITTAP };
	State state = State.HIDE;
	LinkedList<PhraseEntry> phrasesQueue = new LinkedList<PhraseEntry>();

	bool _autonext = true;
	/// <summary>
	/// The tap indicator is visible only when autonext is on, a phrase is waiting for a tap and the
	/// balloon is renderable.
	/// </summary>
	public bool autonext
	{
		get
		{
			return _autonext;
		}
		set
		{
			if (tapGO != null)
			{
				tapGO.SetRenderableRecursively(value && state == State.WAITTAP && renderableBallon);
			}
			_autonext = value;
		}
	}

	public GameObject tapGO;
	float timer = 0.0f;

	/// <summary>
	/// Ids start at 1 and only grow, so the queue stays sorted by id.
	/// </summary>
	int idCounter = 0;

	bool renderableBallon = true;

	/// <summary>
	/// Finished once its phrase id is no longer between the ids of the queue's head and tail. This
	/// happens when that phrase is removed or the queue is cleared. A WaitPhrase with no manager is
	/// finished at once.
	/// </summary>
	public class WaitPhrase : CoroutineReturn
	{
		RalreVoDialog dlgMgr = null;
		int phraseId = -1;
		public WaitPhrase()
		{
		}
		public WaitPhrase(int pi, RalreVoDialog dm)
		{
			phraseId = pi;
			dlgMgr = dm;
		}

		public override bool finished
		{
			get
			{
				return dlgMgr == null || !dlgMgr.CheckPhrase(phraseId);
			}
		}

		/// <summary>
		/// Because phrases leave in queue order, waiting for the larger id waits for both. For
		/// example, ids 3 and 5 combine into a wait on 5.
		/// </summary>
		public static WaitPhrase operator &(WaitPhrase l, WaitPhrase r)
		{
			return new WaitPhrase(Mathf.Max(l.phraseId, r.phraseId), r.dlgMgr);
		}
	}
	/// <summary>
	/// Text is split on the two-character sequence backslash-e, and each non-empty piece becomes
	/// its own phrase with newlines turned into spaces. The result waits on the last piece, and it
	/// is null if there are no pieces.
	/// </summary>
	public WaitPhrase AddPhrase(string text, float delay)
	{
		WaitPhrase w = null;
		foreach (var s in text.Split(new string[] { "\\e" }, System.StringSplitOptions.RemoveEmptyEntries))
		{
			w = AddPhraseImpl(new PhraseEntry(s.Replace('\n', ' '), delay));
		}
		return w;
	}
	WaitPhrase AddPhraseImpl(PhraseEntry p)
	{
		p.id = ++idCounter;
		phrasesQueue.AddLast(p);
		Util.SetActiveRecursivelySafe(balloon.gameObject, true);

		if (IgNotificationUI.isInstantiated)
			IgNotificationUI.i.Disable(this);

		return new WaitPhrase(p.id, this);
	}

	public void Clear()
	{
		phrasesQueue.Clear();
		// Clearing while a phrase is shown releases its BlockLock count and turns the balloon off.
		if (state != State.HIDE)
		{
			BlockLock--;
			if (IgNotificationUI.isInstantiated)
				IgNotificationUI.i.Enable(this);
			Util.SetActiveRecursivelySafe(balloon.gameObject, false);
		}
		state = State.HIDE;
	}

	/// <summary>
	/// The range check relies on ids rising from the head to the tail of the queue.
	/// </summary>
	public bool CheckPhrase(int id)
	{
		if (phrasesQueue.Count > 0)
		{
			return id >= phrasesQueue.First.Value.id && id <= phrasesQueue.Last.Value.id;
		}
		else
			return false;
	}

	bool wasStarted = false;
	/// <summary>
	/// Taps are taken from both the balloon panel and the back object. Setting BlockLock to 0 turns
	/// the back object off.
	/// </summary>
	void Start()
	{
		if (wasStarted)
			return;

		wasStarted = true;
		balloon.GetComponent<UIPanel>().AddInputDelegate(OnTap);
		balloon.DismissImmediate();

		back.GetComponent<ControlBase>().AddInputDelegate(OnTap);
		BlockLock = 0;


		if (tapGO != null)
			tapGO.SetRenderableRecursively(false);
	}

	void ProcessScroll() { }

	/// <summary>
	/// Without autonext, an accepted tap still reaches tapInput but leaves the phrase on screen.
	/// </summary>
	void OnTap(ref POINTER_INFO ptr)
	{
		if (input != null)
			input(ref ptr);

		if (ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
			return;

		if (state != State.WAITTAP)
			return;

		if (phrasesQueue.Count == 0)
			return;

		if (_autonext)
		{
			state = State.TONEXT;
			HidePhrase();
		}

		if (tapInput != null)
			tapInput(ref ptr);

	}

	/// <summary>
	/// Advances even if no tap was given, and turns autonext back on.
	/// </summary>
	public void Next()
	{
		state = State.TONEXT;
		_autonext = true;
		HidePhrase();
	}

	void Update()
	{
		if (phrasesQueue.Count > 0)
		{
			LinkedListNode<PhraseEntry> p = phrasesQueue.First;
			if (state == State.HIDE || state == State.NEXT)
			{
				ShowPhrase(p.Value);
				// The previous phrase's count is dropped as the next one adds its own, so
				// BlockLock stays at 1 across back-to-back phrases.
				if (state == State.NEXT)
					BlockLock--;
				state = State.SHOW;

				if (tapGO != null)
					tapGO.SetRenderableRecursively(false);

				timer = 0.0f;
			}

			if (state == State.SHOW)
			{
				if (timer >= p.Value.delay)
				{
					if (tapGO != null)
					{
						tapGO.SetRenderableRecursively(autonext && renderableBallon);
					}

					state = State.WAITTAP;
				}
				else
				{
					// The delay is counted with IgUtils.RealTimeStep, not with scaled frame time.
					timer += IgUtils.RealTimeStep();
				}
			}
		}
		else
		{
			// The last phrase has been removed: notifications come back, the count is released and
			// the balloon is turned off.
			if (state == State.NEXT)
			{
				if (IgNotificationUI.isInstantiated)
					IgNotificationUI.i.Enable(this);

				BlockLock--;
				Util.SetActiveRecursivelySafe(balloon.gameObject, false);
				state = State.HIDE;
			}
		}

		ProcessScroll();
	}

	void ShowPhrase(PhraseEntry p)
	{
		balloon.text = p.text;
		balloon.BringIn();
		BlockLock++;
	}

	void HidePhrase()
	{
		if (state != State.TONEXT)
			return;

		// The dismiss callback removes the head only if it is still the phrase that was shown. A
		// Clear during the animation therefore does not drop a later phrase.
		int headId = phrasesQueue.Count > 0 ? phrasesQueue.First.Value.id : -1;
		balloon.Dismiss(() =>
		{
			if (phrasesQueue.Count == 0 || phrasesQueue.First.Value.id != headId)
				return;

			state = State.NEXT;

			phrasesQueue.RemoveFirst();
		});
	}

	/// <summary>
	/// Gives the camera to every IUseCamera in the children, inactive ones included, and places the
	/// dialog offset units from the camera along z.
	/// </summary>
	public void ReplaceCamera(Camera cam, float offset)
	{
		Component[] cmps = gameObject.GetComponentsInChildren(typeof(IUseCamera), true);
		if (cmps != null)
		{
			foreach (var c in cmps)
				(c as IUseCamera).SetCamera(cam);
		}

		Vector3 pos = transform.position;
		pos.z = cam.transform.position.z + offset;

		transform.position = pos;
	}

	/// <summary>
	/// Also used by the tap indicator in later updates, which stays hidden while the balloon is not
	/// renderable.
	/// </summary>
	public void SetRenderable(bool en)
	{
		renderableBallon = en;
		balloon.gameObject.SetRenderableRecursively(en);
	}

	[LocalizationTag]
	IEnumerator LocalizationTags()
	{
		yield return balloon.GetTagsField("GuideDialogDown", downPosition, mode: IgLocalizationTagMode.Dialog);
		yield return balloon.GetTagsField("GuideDialogOneDown", downPosition, mode: IgLocalizationTagMode.DialogOne);

		yield return balloon.GetTagsField("GuideDialogCenter", centerPosition, mode: IgLocalizationTagMode.Dialog);

		yield return balloon.GetTagsField("GuideDialogLocal1", IgGuideDialog.localPosition1, mode: IgLocalizationTagMode.Dialog);
		yield return balloon.GetTagsField("GuideDialogLocal2", IgGuideDialog.localPosition2, mode: IgLocalizationTagMode.Dialog);
		yield return balloon.GetTagsField("GuideDialogLocal3", IgGuideDialog.localPosition3, mode: IgLocalizationTagMode.Dialog);
	}

#pragma warning disable
	/// <summary>
	/// A balloon layout anchored at the bottom centre, 370 units below its anchor, 500 to 600 wide
	/// and with at most 12 lines.
	/// </summary>
	public IgSpeechBalloon.Parameters downPosition = new IgSpeechBalloon.Parameters
	{
		ballonMaxWidth = 600,
		ballonMinWidth = 500,
		ballonMinHeight = 100,
		ballonMaxNumberLines = 12,
		method = IgSpeechBalloon.AnhcorMethod.BOTTOM_CENTER,
		localPos = new Vector2(0, -370)
	};

	public IgSpeechBalloon.Parameters centerPosition = new IgSpeechBalloon.Parameters
	{
		ballonMaxWidth = 600,
		ballonMinWidth = 500,
		ballonMinHeight = 100,
		ballonMaxNumberLines = 12,
		method = IgSpeechBalloon.AnhcorMethod.MIDDLE_CENTER,
		localPos = new Vector2(0, 0)
	};
#pragma warning restore
}
