/*
 * Runs the in-combat item bar: a horizontally scrolling strip of the player's usable shop items
 * inside a panel that slides between opened, half-hidden and closed positions. UpdateInfo filters
 * the database's items into visible slots and UpdateListSize keeps the Element list and the scroll
 * list the same length and order. LateUpdate drives the panel slide, the slots' input helpers, the
 * busy graying and the deferred refresh for the active ally. Tapping a slot uses the item, or
 * opens the shop when none are left. A long tap shows item info. When the active ally changes, a
 * coroutine may scroll to a suggested item and flash it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Math = System.Math;
using Side = IgUnit.Side;

using UnityEngine;

public class IgItemGamePlay : MonoBehaviour
{
	public enum PanelState
	{
		CLOSED,
		READY_TO_OPEN,
		OPENED
	}

	/// <summary>
	/// Panel Y offset for both non-opened states; panelY moves between this value and 0.
	/// </summary>
	private const float panelClosedY = -50;

	public GameObject prefabItem = null;

	public GameObject prefabRank = null;
	public UIPanel    panelElements = null;
	public UIPanel    arrowsPanel = null;
	public UIPanel    panelScroll = null;

	public RalreVoInputHelper buttonLeft;
	public RalreVoInputHelper buttonRigth;

	public RalreVoInputHelper leftOpenBigButton;
	public RalreVoInputHelper leftOpenSmallButton;
	public RalreVoInputHelper rightOpenBigButton;
	public RalreVoInputHelper rightOpenSmallButton;

	/// <summary>
	/// Picked in CheckButtons from the big or small pair, which must run before Start adds input
	/// delegates to them.
	/// </summary>
	RalreVoInputHelper leftOpenButton;
	RalreVoInputHelper rightOpenButton;

	public GameObject parentShop;
	public IgShopListItem shop { get; private set; }

	private bool wasStarted = false;

	public UIScrollList	scroll			= null;
	public int			maxElementSize	= 5;

	/// <summary>
	/// panelState is the settled state and newPanelState the target; they differ only while the
	/// slide animation runs.
	/// </summary>
	private PanelState panelState    = PanelState.CLOSED;
	private PanelState newPanelState = PanelState.CLOSED;
	/// <summary>
	/// panelElements sits at panelY times closeMultiplier, which lerps toward closeNewMultiplier;
	/// panelScroll always uses a factor of 2.
	/// </summary>
	private float      closeMultiplier     = 1;
	private float      closeNewMultiplier  = 1;

	private GameObject itemArrow;
	private string     arrowItem;
	private string     arrowPrefabName;
	private string     arrowAnimationName;
	private Vector3    arrowOffset = Vector3.zero;
	private float      arrowAngle = 0;
	private bool       isItemsPanelsShown = false;

	private float panelY    = 0;
	private float panelNewY = 0;

	public float timeToStartContinousScroll = 0.5f;
	public float timeToHoldButtonBeforeAction = 0.1f;
	public float timeToShowItemInfo = 0.8f;

	/// <summary>
	/// Kept index-aligned with the scroll list: elements[i] owns scroll item i, so every add or
	/// remove touches both.
	/// </summary>
	public List<Element> elements = null;
	List<IgDatabase.ShopItem> allGameItems = null;
	/// <summary>
	/// Parallel to allGameItems; itemsShow[i] marks whether allGameItems[i] got a slot in the last
	/// UpdateInfo.
	/// </summary>
	bool[] itemsShow = null;

	/// <summary>
	/// Id of the item the strip is centred on; AutoScroll, ScrollToDelta and ScrollToItem use it as
	/// the anchor before the snapped index.
	/// </summary>
	string storedItem = string.Empty;

        public GameObject[] scrollPosition = null;

	Vector3 earsStartClickPosition = Vector3.zero;
	
	IgUnit storedAlly = null;
	/// <summary>
	/// True while a press-and-hold scroll is stepping, so Click can swallow the click that ends the
	/// hold.
	/// </summary>
	bool coroutineScroll = false;
	bool wasBusy = false;

	/// <summary>
	/// Set by events and applied in LateUpdate, so several changes in one frame cause a single
	/// refresh.
	/// </summary>
	bool needUpdateActiveAlly = false;

	/// <summary>
	/// Advices already shown this turn, per unit; reset on PreStartTurn.
	/// </summary>
	AdviceForUnit[] lastAdvices = null;
	bool advicing = false;

	/// <summary>
	/// Returns the target state, so it already reports the new state while the slide is still
	/// moving.
	/// </summary>
	public PanelState GetCurrentShowState()
	{
		return newPanelState;
	}

	/// <summary>
	/// Pauses combat and hides each combat panel, using this as the owner. The callback given to
	/// StandartShow records the shop's selected item as storedItem so the strip recentres on it,
	/// refreshes the slots, resumes the game, and reverses every hide and disable call with the
	/// same owner.
	/// </summary>
	public void OpenShop(string itemId)
	{
		IgSingletonMonoBehaviour<IgCombatUI>.i.InterruptPath();
		IgSingletonMonoBehaviour<IgCombatUI>.i.PauseGame();

		IgSingletonMonoBehaviour<IgCombatUI>.i.HideItemsPanel(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideMainPanel(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitHUD(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideTaskPanel(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideCounterPanel(this);
		
		IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.Disable(this);

		IgSingletonMonoBehaviour<IgCombatUI>.i.DisableSceneActions(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowDebugOptions(false, this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.DefeatBox.LockPanel(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideSceneGUI(this);

		shop.StandartShow(itemId, true, delegate()
		{
			if (shop.SelectedButton != null && shop.SelectedButton.item != null)
			{
				storedItem = shop.SelectedButton.item.raw.id;
			}
			UpdateInfo();
			IgSingletonMonoBehaviour<IgCombatUI>.i.ResumeGame();
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowItemsPanel(this);
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowMainPanel(this);
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitHUD(this);
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowTaskPanel(this);
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanel(this);

			IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.Enable(this);
			
			IgSingletonMonoBehaviour<IgCombatUI>.i.EnableSceneActions(this);
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowDebugOptions(true, this);
			IgSingletonMonoBehaviour<IgCombatUI>.i.DefeatBox.UnlockPanel(this);
			IgSingletonMonoBehaviour<IgCombatUI>.i.ShowSceneGUI(this);
		});
	}

	public void CloseShop()
	{
		shop.StandartHide(false, true);
	}

	/// <summary>
	/// Guarded by wasStarted because UpdateInfo calls Start on demand before Unity might. The flag
	/// is set first, so the StandartShowHide call at the end, which calls UpdateInfo, does not
	/// re-enter. That call opens the panel immediately and fills the slots.
	/// </summary>
	void Start ()
	{
		if (wasStarted)
		{
			return;
		}
		wasStarted = true;
		IgSingletonClassic<IgPlayerProfile>.i.UpdateShopListForMissionProgress(false);
		CheckButtons();
		if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveAllyEvent += OnChangeActiveUnit;
		}
		IgSingletonMonoBehaviour<RalreVoManager>.i.AddScroll(scroll);

		shop = Util.GetComponentInChildrenSafe<IgShopListItem>(parentShop);
		shop.Start();

		elements = new List<Element>();

		List<IgDatabase.ShopItem> allItems = IgSingletonClassic<IgDatabase>.i.AllShopItems;
		allGameItems = new List<IgDatabase.ShopItem>();

		// Only entries that pass IsItem(false) become candidates; null entries are skipped, and
		// itemsShow is sized to match.
		for (int i = 0; i < allItems.Count; i++)
		{
			IgDatabase.ShopItem s = allItems[i];
			
			if (s == null || ! s.IsItem(false))
				continue;
			allGameItems.Add(s);
		}
		itemsShow = new bool[allGameItems.Count];

		// Clicked handles single steps; the raw input delegates below add press-and-hold scrolling
		// on the same buttons.
		buttonLeft.Clicked += delegate()
		{
			Click(true);
		};

		buttonRigth.Clicked += delegate()
		{
			Click(false);
		};

		buttonLeft.Control.AddInputDelegate((ref POINTER_INFO ptr) => OnArrowsInput(ref ptr, true));
		buttonRigth.Control.AddInputDelegate((ref POINTER_INFO ptr) => OnArrowsInput(ref ptr, false));

		leftOpenButton.gameObject.GetComponent<UIButton>().AddInputDelegate(OnEarsInput);
		rightOpenButton.gameObject.GetComponent<UIButton>().AddInputDelegate(OnEarsInput);

		scroll.scrollPosChanged += OnChangeScrollPos;

		StandartShowHide(PanelState.OPENED, /*immediate:*/true);
	}

	void CheckButtons()
	{
		// Screen height in inches decides the button size; when Screen.dpi reports 10 or less, 300
		// is assumed. Example: 1080 px at 400 dpi is 2.7 in, under 3.5, so the big buttons are
		// used; 2048 px at 264 dpi is about 7.8 in, so the small ones are used.
		float dpi = Screen.dpi > 10 ? Screen.dpi : 300;
		bool big = false;

		big = Screen.height / dpi < 3.5f;

		if (big)
		{
			leftOpenButton = leftOpenBigButton;
			rightOpenButton = rightOpenBigButton;

			RalreVoManager.SetEnableEZGUI(leftOpenSmallButton.gameObject, false);
			RalreVoManager.SetEnableEZGUI(rightOpenSmallButton.gameObject, false);
		}
		else
		{
			leftOpenButton = leftOpenSmallButton;
			rightOpenButton = rightOpenSmallButton;

			RalreVoManager.SetEnableEZGUI(leftOpenBigButton.gameObject, false);
			RalreVoManager.SetEnableEZGUI(rightOpenBigButton.gameObject, false);
		}
	}

    /// <summary>
    /// The handler is added on enable and removed on both disable and destroy, so it is only live
    /// while the component is active.
    /// </summary>
    private void OnEnable()
    {
		IgGameEvent.AddHandler(OnGameEvent);
    }

	void OnDestroy()
	{
		IgGameEvent.RmHandler(OnGameEvent);
	}

	void OnDisable()
	{
		IgGameEvent.RmHandler(OnGameEvent);
	}

	/// <summary>
	/// An ally death or a resurrect or phoenix skill triggers a slot refresh. Using an item drops
	/// that owner's advice record so the unit can be advised again. PreStartTurn clears all advice
	/// records and storedAlly, so the first ally change of a new turn starts no advice, because
	/// UpdateActiveAlly needs a previous ally.
	/// </summary>
	void OnGameEvent(IgGameEvent e)
	{
		var d = e as IgGameEvent.Death;
		if (d != null)
		{
			if (d.victim.originalSide == Side.ALLY)
				OnChangeActiveUnit();
			return;
		}

		var s = e as IgGameEvent.SkillUse;
		if (s != null)
		{
			if (s.skill.isResurrect || s.skill.isPhoenix)
				OnChangeActiveUnit();
			return;
		}

		var it = e as IgGameEvent.ItemUse;
		if (it != null)
		{
			if (lastAdvices == null || it.owner == null)
				return;
			
			IgUtils.ArrayRemoveIf(ref lastAdvices, (AdviceForUnit obj) => { return obj.statId == it.owner.statId; });
			return;
		}

		var pre = e as IgGameEvent.PreStartTurn;
		if (pre != null)
		{
			lastAdvices = null;
			storedAlly = null;
			return;
		}
	}

	/// <summary>
	/// Converts pixels to screen fractions, so thresholds are resolution independent; (540, 960) on
	/// a 1080x1920 screen becomes (0.5, 0.5).
	/// </summary>
	private Vector3 ToScreenSpace(Vector3 v)
	{
		v.x /= Screen.width;
		v.y /= Screen.height;
		v.z = 0;
		return v;
	}

	/// <summary>
	/// Tells a swipe from a tap on the panel's open buttons. A move longer than 2% of the screen is
	/// a swipe. verticalAngle is the cosine with straight up times 90, so a vertical swipe gives 90
	/// and a 45-degree swipe about 63.6, which still counts. Up swipes open and down swipes
	/// half-hide. A tap released on the pressed object toggles between OPENED and READY_TO_OPEN.
	/// CLOSED is never left from here.
	/// </summary>
	void OnEarsInput(ref POINTER_INFO ptr)
	{
		if (IgTutorialHacks.blockUnitItem)
		{
			return;
		}

		switch (ptr.evt)
		{
			case POINTER_INFO.INPUT_EVENT.PRESS:
				earsStartClickPosition = ToScreenSpace(ptr.devicePos);
				break;
				
			case POINTER_INFO.INPUT_EVENT.RELEASE:
			case POINTER_INFO.INPUT_EVENT.TAP:
			case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:

				Vector3 endPoint = ToScreenSpace(ptr.devicePos);
				Vector3 moveVector = endPoint - earsStartClickPosition;
				
				if (moveVector.magnitude > 0.02f)
				{
					float verticalAngle = Vector3.Dot(moveVector.normalized, Vector3.up) * 90;
					if (panelState == PanelState.READY_TO_OPEN && verticalAngle > 60)
					{
						StandartShowHide(PanelState.OPENED, false);
						IgSingletonMonoBehaviour<RalreVoManager>.i.PlaySoundClick(RalreVoManager.CLICKS.PANEL);
						
					}
					if (panelState == PanelState.OPENED && verticalAngle < -60)
					{
						StandartShowHide(PanelState.READY_TO_OPEN, false);
						IgSingletonMonoBehaviour<RalreVoManager>.i.PlaySoundClick(RalreVoManager.CLICKS.PANEL);
					}
				}
				else
				{
					if (ptr.evt != POINTER_INFO.INPUT_EVENT.RELEASE_OFF && ptr.targetObj == ptr.pressObject)
					{
						if (panelState == PanelState.OPENED)
						{
							StandartShowHide(PanelState.READY_TO_OPEN, false);
						}
						else if (panelState == PanelState.READY_TO_OPEN)
						{
							StandartShowHide(PanelState.OPENED, false);
						}
					}
				}
				break;
		}
	}

	/// <summary>
	/// Arrows only act when the list overflows the visible window. A press stops every coroutine,
	/// including a running advice, and starts the hold timer; any release ends the stepping.
	/// </summary>
	void OnArrowsInput(ref POINTER_INFO ptr, bool isLeft)
	{
		if (IgTutorialHacks.blockUnitItem)
		{
			return;
		}

		if (scroll.Count <= maxElementSize)
		{
			return;
		}

		switch (ptr.evt)
		{
			case POINTER_INFO.INPUT_EVENT.PRESS:
			{
				StopAllScriptCoroutines();
				StartCoroutine(CoroutineScroll(isLeft));
			}
			break;

			case POINTER_INFO.INPUT_EVENT.RELEASE:
			case POINTER_INFO.INPUT_EVENT.TAP:
			case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
			{
				coroutineScroll = false;
			}
			break;
		}
	}

	/// <summary>
	/// Static so Element can use it. Picks the active ally. Without one, it takes the first ally in
	/// the player team not completely dead, then the first that can be raised by phoenix; otherwise
	/// it returns null.
	/// </summary>
	static IgUnit AllyUnit()
	{
		if (! IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
			return null;
		
		if (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != null)
		{
			return IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
		}

		if (IgSingletonMonoBehaviour<IgCombat>.i.playerTeam == null)
			return null;
		
		foreach (IgUnit unit in IgSingletonMonoBehaviour<IgCombat>.i.playerTeam)
		{
			if (unit.originalSide == Side.ALLY && !unit.completelyDead)
			{
				return unit;
			}
		}

		foreach (IgUnit unit in IgSingletonMonoBehaviour<IgCombat>.i.playerTeam)
		{
			if (unit.originalSide == Side.ALLY && unit.canResurrectByPhoenix)
			{
				return unit;
			}
		}

		return null;
	}

	void OnChangeActiveUnit()
	{
		needUpdateActiveAlly = true;
	}

	/// <summary>
	/// Shrinking removes from the end, taking the same index out of scroll and elements to keep
	/// them aligned. Growing appends new, still id-less Elements placed 0.1 in front of the scroll
	/// on z. UpdateInfo assigns ids afterwards and calls AutoScroll again, since the AutoScroll
	/// here may find no id yet.
	/// </summary>
	void UpdateListSize(int newSize)
	{
		if (scroll.Count == newSize)
			return;

		if (newSize < scroll.Count)
		{
			for (int i = scroll.Count - 1; i >= newSize; i--)
			{
				IUIListObject item = scroll.GetItem(i);
				scroll.RemoveItem(i, false);
				elements.RemoveAt(i);
				
				if (IgSingletonMonoBehaviour<RalreVoManager>.isInstantiated)
				{
					IgSingletonMonoBehaviour<RalreVoManager>.i.DestroyGameObject(item.gameObject);
				}
				else
				{
					UnityEngine.Object.Destroy(item.gameObject);
				}
			}
		}
		else
		{
			for (int i = scroll.Count; i < newSize; i++)
			{
				Element element = new Element();
				UIListItemContainer container = element.Create(prefabItem, prefabRank, timeToHoldButtonBeforeAction,
				                                               timeToShowItemInfo, OpenShop);
				Vector3 pos = container.gameObject.transform.position;
				pos.z = scroll.transform.position.z - 0.1f;
				container.gameObject.transform.position = pos;

				elements.Add(element);
				scroll.InsertItem(container, i);
			}
		}
		
		AutoScroll();
	}

	/// <summary>
	/// When all items fit, the strip returns to the first item. Otherwise it centres on storedItem,
	/// or on the first slot with an id when nothing is stored. The index is clamped to [2, Count-3]
	/// so two items stay on each side. Example: with 8 items, index 0 becomes 2 and index 7 becomes
	/// 5. storedItem is rewritten to the clamped slot's id.
	/// </summary>
	void AutoScroll()
	{
		if (scroll.Count <= maxElementSize || elements == null || elements.Count == 0)
		{
			if (scroll.Count > 0)
			{
				scroll.ScrollToItem(0, 0.3f);
			}

			return;
		}

		if (string.IsNullOrEmpty(storedItem))
		{
			int index = elements.FindIndex((obj) => { return ! string.IsNullOrEmpty(obj.Id); });

			if (index != -1)
			{
				index = Mathf.Clamp(index, 2, scroll.Count - 3);

				storedItem = elements[index].Id;
				scroll.ScrollToItem(index, 0.3f);
			}
		}
		else
		{
			int index = elements.FindIndex((obj) => { return obj.Id == storedItem; });

			if (index != -1)
			{
				index = Mathf.Clamp(index, 2, scroll.Count - 3);

				storedItem = elements[index].Id;
				scroll.ScrollToItem(index, 0.3f);
			}
		}
	}

	/// <summary>
	/// The first pass shows an item only if it is available, viewed in the profile, and either
	/// buyable or still in stock. The second pass hands the shown items to slots in database order.
	/// Example: with A, B, C and B hidden, slot 0 gets A and slot 1 gets C. A slot whose id is
	/// unchanged only refreshes its count.
	/// </summary>
	public void UpdateInfo()
	{
		if (! wasStarted)
		{
			Start();
		}
		int allCount = 0;

		for (int i = 0; i < allGameItems.Count; i++)
		{
			itemsShow[i] = false;

			IgDatabase.ShopItem shopItem = allGameItems[i];

			if (!shopItem.IsAvailable())
			{
				continue;
			}

			if (! IgSingletonClassic<IgPlayerProfile>.i.IsViewShopItem(shopItem.id))
            {
                continue;
            }
			if (!shopItem.buy && IgSingletonClassic<IgPlayerProfile>.i.GetAvailableShopItemCount(shopItem.id) <= 0)
			{
				continue;
			}
			allCount++;
			itemsShow[i] = true;
		}

		UpdateListSize(allCount);

		int index = 0;
		for (int i = 0; i < allGameItems.Count; i++)
		{
			if (! itemsShow[i])
				continue;

			IgDatabase.ShopItem shopItem = allGameItems[i];

			if (elements[index].Id != shopItem.id)
			{
				elements[index].SetInfo(shopItem.id);
				elements[index].container.gameObject.name = shopItem.id;
			}
			else
			{
				elements[index].UpdateCount();
			}
			index++;
		}

		OnChangeActiveUnit();
		AutoScroll();
	}

	/// <summary>
	/// Does nothing when the target is already set. Both non-open states move panelY to -50; they
	/// differ in closeMultiplier. READY_TO_OPEN leaves panelElements at -50 with factor 1, while
	/// CLOSED pushes it to -100 with factor 2. immediate snaps panelY and settles the state, but
	/// closeMultiplier still lerps from its start value in LateUpdate.
	/// </summary>
	public void StandartShowHide(PanelState setNewPanelState, bool immediate = false)
	{
		if (setNewPanelState == newPanelState)
			return;

		newPanelState = setNewPanelState;

		if (newPanelState == PanelState.CLOSED)
		{
			DestroyItemArrow();

			panelNewY = panelClosedY;

			if (panelState == PanelState.OPENED)
			{
				closeMultiplier    = 2;
				closeNewMultiplier = 2;
			}
			else if (panelState == PanelState.READY_TO_OPEN)
			{
				closeMultiplier    = 1;
				closeNewMultiplier = 2;
			}

			if (immediate)
			{
				panelY = panelNewY;
				OnPanelAnimationComplete();
			}
		}
		else if (newPanelState == PanelState.READY_TO_OPEN)
		{
			DestroyItemArrow();

			panelNewY = panelClosedY;

			if (panelState == PanelState.CLOSED)
			{
				closeMultiplier    = 2;
				closeNewMultiplier = 1;
			}
			else if (panelState == PanelState.OPENED)
			{
				closeMultiplier    = 1;
				closeNewMultiplier = 1;
			}
			
			if (immediate)
			{
				panelY = panelNewY;
				OnPanelAnimationComplete();
			}
		}
		else if (newPanelState == PanelState.OPENED)
		{
			// Opening refreshes the slots and brings both panels in before the guide arrow is
			// recreated, because CreateItemArrow needs slots with ids.
			UpdateInfo();
			isItemsPanelsShown = true;
			panelScroll.BringInImmediate();
			arrowsPanel.BringInImmediate();
			OnChangeActiveUnit();

			panelNewY = 0;

			if (panelState == PanelState.CLOSED)
			{
				closeMultiplier    = 2;
				closeNewMultiplier = 2;
			}
			else if (panelState == PanelState.READY_TO_OPEN)
			{
				closeMultiplier    = 1;
				closeNewMultiplier = 1;
			}
			
			if (immediate)
			{
				panelY = panelNewY;
				OnPanelAnimationComplete();
			}

			CreateItemArrow();
		}
	}

	/// <summary>
	/// A click that arrives while a hold scroll is active only ends that hold, so releasing after a
	/// hold does not add an extra step.
	/// </summary>
	void Click(bool isLeft)
	{
		if (! coroutineScroll)
		{
			ScroolToOne(isLeft);
		}
		else
		{
			coroutineScroll = false;
		}
	}

	void ScroolToOne(bool isLeft)
	{
		ScrollToDelta(isLeft ? -1 : 1);
	}

	/// <summary>
	/// Steps the anchor by delta from storedItem's slot, or from the snapped slot when storedItem
	/// is not found, clamped to [2, Count-3]. Duration is 0.15 s for one step, otherwise 0.15 s per
	/// step capped at 0.5 s; a delta of 3 takes 0.45 s and a delta of 5 takes 0.5 s. The sound
	/// plays only when the target differs from the snapped slot. The guide arrow is always hidden.
	/// </summary>
	void ScrollToDelta(int delta)
	{
		if (scroll.Count == 0 || scroll.Count <= maxElementSize)
			return;
		if (scroll.SnappedItem == null || scroll.AllInView)
			return;

		int index = string.IsNullOrEmpty(storedItem) ? -1 : elements.FindIndex((obj) => { return obj.Id == storedItem; });

		if (index == -1)
		{
			index = scroll.SnappedItem.Index;
		}

		index = Mathf.Clamp(index + delta, 2, scroll.Count - 3);

		storedItem = elements[index].Id;

		if (index != scroll.SnappedItem.Index)
		{
			scroll.ScrollToItem(index,
			                    Mathf.Abs(delta) <= 1 ? 0.15f : Mathf.Min(0.50f, Mathf.Abs(delta) * 0.15f));

			IgSingletonMonoBehaviour<RalreVoManager>.i.PlaySoundClick(RalreVoManager.CLICKS.SLIDER1);
		}

		HideItemArrow();
	}

	/// <summary>
	/// After timeToStartContinousScroll it steps every 0.15 s, and also waits out each scroll
	/// animation. It stops when the flag is cleared, input is blocked, or no pointer is down.
	/// </summary>
	IEnumerator CoroutineScroll(bool isLeft)
	{
		yield return new WaitForSeconds(timeToStartContinousScroll);
		coroutineScroll = true;

		while (coroutineScroll && UIManager.IsInstantiated
			   && ! UIManager.instance.blockInput && UIManager.instance.IsAnyPointerActive())
		{
			ScroolToOne(isLeft);
			yield return new WaitForSeconds(0.15f);
			
			while (scroll.IsScrolling)
			{
				yield return null;
			}
		}

		coroutineScroll = false;
	}

	/// <summary>
	/// Returns true when the item has a slot even if no scroll happens, because nothing is snapped
	/// or everything is in view; ShowAdviceItem then flashes it in place.
	/// </summary>
	public bool ScrollToItem(string itemId)
	{
		if (elements == null || elements.Count == 0 || string.IsNullOrEmpty(itemId))
			return false;
		int index = elements.FindIndex((obj) => { return obj.Id == itemId; });

		if (index == -1)
		{
			return false;
		}

		if (scroll.SnappedItem == null || scroll.AllInView)
		{
			return true;
		}
		int current = string.IsNullOrEmpty(storedItem) ? -1 : elements.FindIndex((obj) => { return obj.Id == storedItem; });

		if (current == -1)
		{
			current = scroll.SnappedItem.Index;
		}
		ScrollToDelta(index - current);
		return true;
	}

	public void ShowEffectOnItem(string itemId)
	{
		if (elements == null || elements.Count == 0 || string.IsNullOrEmpty(itemId))
			return;

		int index = elements.FindIndex((obj) => { return obj.Id == itemId; });

		if (index == -1)
			return;

		elements[index].PlayEffect();
	}

	/// <summary>
	/// Moves fromValue toward toValue by speed and returns true only in the step that overshoots
	/// and is clamped. Landing exactly on the target, or already being there, returns false.
	/// UpdatePanelsAnimation therefore also checks equality itself.
	/// </summary>
	bool LinearLerp(ref float fromValue, float toValue, float speed)
	{
		if (fromValue < toValue)
		{
			fromValue += speed;

			if (fromValue > toValue)
			{
				fromValue = toValue;
				return true;
			}
		}
		else if (fromValue > toValue)
		{
			fromValue -= speed;

			if (fromValue < toValue)
			{
				fromValue = toValue;
				return true;
			}
		}

		return false;
	}

	void OnPanelAnimationComplete()
	{
		panelState = newPanelState;
	}

	/// <summary>
	/// closeMultiplier moves 4 units per second and panelY 200 per second, so -50 to 0 takes 0.25
	/// s. Because of ||, the Y step is skipped in the frame where the multiplier step finishes.
	/// Either value finishing settles panelState. The equality check also settles moves where Y
	/// does not change, such as CLOSED to READY_TO_OPEN. Panels are dismissed once neither the
	/// settled nor the target state is OPENED.
	/// </summary>
	void UpdatePanelsAnimation()
	{
		panelNewY = Mathf.Clamp(panelNewY, panelClosedY, 0);

		bool need = false;

		need = LinearLerp(ref closeMultiplier, closeNewMultiplier, Time.deltaTime * 4);
		need = need || LinearLerp(ref panelY, panelNewY, Time.deltaTime * 200);

		if (need)
		{
			OnPanelAnimationComplete();
		}

		Vector3 v = Vector3.zero;
		v = panelScroll.transform.localPosition;
		v.y = panelY * 2;
		panelScroll.transform.localPosition = v;

		v = panelElements.transform.localPosition;
		v.y = panelY * closeMultiplier;
		panelElements.transform.localPosition = v;
		
		if (panelY == panelNewY && panelState != newPanelState)
		{
			panelState = newPanelState;
		}

		if (isItemsPanelsShown && ! IsVisiblePanelsState(panelState) && ! IsVisiblePanelsState(newPanelState))
		{
			isItemsPanelsShown = false;
			panelScroll.DismissImmediate();
			arrowsPanel.DismissImmediate();
		}
	}

	static bool IsVisiblePanelsState(PanelState s)
	{
		return s == PanelState.OPENED;
	}

	/// <summary>
	/// Acts only when the blocked flag flips. While actions are blocked, every slot is grayed
	/// temporarily; afterwards each slot re-applies its state for the current ally.
	/// </summary>
	void CheckBusy()
	{
		bool isBusy = IgUnitActionsUI.IsActionsBlocked();

		if (isBusy == wasBusy)
			return;

		wasBusy = isBusy;
		IgUnit unit = AllyUnit();

		for (int i = 0, size = elements.Count; i < size; i++)
		{
			if (wasBusy)
				elements[i].WaitBusy();
			else
				elements[i].UpdateForUnit(unit);
		}
	}


	/// <summary>
	/// Each active slot's input helper is pumped here, since it has no update of its own. The ally
	/// refresh waits while the panels are hidden; the flag stays set and applies on the next frame
	/// they are shown.
	/// </summary>
	private void LateUpdate()
	{
		for (int i = 0; i < elements.Count; i++)
		{
			Element element = elements[i];
			
			if (Util.IsActiveSafe(element.button.gameObject))
			{
				element.inputHelper.Update();
			}
		}

		UpdatePanelsAnimation();

		CheckBusy();

		if (needUpdateActiveAlly && isItemsPanelsShown)
		{
			needUpdateActiveAlly = false;
			UpdateActiveAlly();
		}
	}

	/// <summary>
	/// Refreshes every slot for the ally and re-fits the buttons to the curve. An advice starts
	/// only when a previous ally was recorded this turn, it differs from the current one, and no
	/// advice is already running.
	/// </summary>
	void UpdateActiveAlly()
	{
		IgUnit unit = AllyUnit();

		for (int i = 0, size = elements.Count; i < size; i++)
		{
			elements[i].UpdateForUnit(unit);
		} 

		OnChangeScrollPos();

		if (! advicing && storedAlly != null && storedAlly != unit)
		{
			StartCoroutine(ItemAdvices(unit));
		}

		storedAlly = unit;
	}

	/// <summary>
	/// Bends the strip: each active button's y is set from its world x along the scrollPosition
	/// curve.
	/// </summary>
	void OnChangeScrollPos()
	{
		for (int i = 0; i < elements.Count; i++)
		{
			Element element = elements[i];

			GameObject go = element.button.gameObject;
			
			if (Util.IsActiveSafe(go))
			{
				Vector3 pos = go.transform.position;
				pos.y = GetYByX(pos.x);
				go.transform.position = pos;
			}
		}
	}

	/// <summary>
	/// Piecewise linear interpolation between consecutive scrollPosition points ordered by x.
	/// Example: points (0, 10) and (100, 30) with x = 25 give half = 0.25 and y = 15. An x outside
	/// every segment gets the first point's y, and a null array gives 0.
	/// </summary>
	float GetYByX(float x)
	{
		if (scrollPosition == null)
		{
			return 0;
		}

		for (int i = 1; i < scrollPosition.Length; i++)
		{
			Vector3 v1 = scrollPosition[i - 1].transform.position;
			Vector3 v2 = scrollPosition[i].transform.position;

			if (x > v1.x && x <= v2.x)
			{
				float dist = v2.x - v1.x;
				float centre = x - v1.x;

				float half = centre/dist;

				return v1.y + (v2.y - v1.y) * half;
			}
		}

		return scrollPosition[0].transform.position.y;
	}

	/// <summary>
	/// Parameters are kept so the arrow is rebuilt on each reopen; StandartShowHide destroys it
	/// when hiding but keeps arrowItem. storedItem is set so the strip anchors on that item.
	/// </summary>
	public void ShowItemArrow(string itemName, string prefabName, string animationName, Vector3 offset, float angle)
	{
		arrowItem = itemName;
		arrowPrefabName = prefabName;
		arrowAnimationName = animationName;
		arrowOffset = offset;
		arrowAngle = angle;
		storedItem = itemName;

		CreateItemArrow();
	}

	/// <summary>
	/// Clearing arrowItem stops CreateItemArrow from recreating the arrow on reopen.
	/// </summary>
	public void HideItemArrow()
	{
		arrowItem = null;
		DestroyItemArrow();
	}

	void DestroyItemArrow()
	{
		IgUtils.SafeDestroy(ref itemArrow);
	}

	/// <summary>
	/// Does nothing when no arrow is requested or the item has no slot. The arrow is parented to
	/// the slot's button, so it moves with the scroll. Any exception from playing the animation is
	/// swallowed.
	/// </summary>
	void CreateItemArrow()
	{
		DestroyItemArrow();
		IgUtils.SafeDestroy(ref itemArrow);

		if (arrowItem == null)
		{
			return;
		}
		int index = elements.FindIndex((obj) => { return obj.Id == arrowItem; });

		if (index < 0)
		{
			return;
		}
		itemArrow = IgUtils.InstantiatePrefab(arrowPrefabName, "GuideArrow");

		if (itemArrow == null)
			return;

		itemArrow.transform.parent = elements[index].button.transform;
		itemArrow.transform.localPosition = arrowOffset;
		itemArrow.transform.localEulerAngles = new Vector3(0, 0, arrowAngle);


		try {
			if (string.IsNullOrEmpty(arrowAnimationName))
			{
				itemArrow.animation.Play();
			}
			else
			{
				itemArrow.animation.Play(arrowAnimationName);
			}
		} catch (Exception) {}
	}

	#region ADVICES
	enum AdviceState
	{
		NONE,
		ARMOR,
		HEALTH,
		AP,
		CUSTOM,
	};

	/// <summary>
	/// Keyed by statId; holds at most two advices per unit per turn.
	/// </summary>
	class AdviceForUnit
	{
		public string statId;
		public AdviceState adv_1 = AdviceState.NONE;
		public AdviceState adv_2 = AdviceState.NONE;
	};

	/// <summary>
	/// Priority order: health under 25% gives HEALTH (20 of 100 qualifies), then no armour with
	/// armour possible gives ARMOR, then 0 AP gives AP, then full health gives CUSTOM. NONE comes
	/// back when both slots are used or the first slot already holds this advice. Example: HEALTH,
	/// then ARMOR, then HEALTH again; the third returns NONE. The advice is recorded before any
	/// item is found.
	/// </summary>
	AdviceState CheckAdvice(IgUnit unit)
	{
		if (lastAdvices == null)
			lastAdvices = new AdviceForUnit[0];
		AdviceState adv = AdviceState.NONE;

		if (unit.health < unit.maxHealth * 0.25f)
		{
			adv = AdviceState.HEALTH;
		}
		else if (unit.actualArmor == 0 && unit.maxArmor > 0)
		{
			adv = AdviceState.ARMOR;
		}
		else if (unit.ap == 0)
		{
			adv = AdviceState.AP;
		}
		else if (unit.health >= unit.maxHealth)
		{
			adv = AdviceState.CUSTOM;
		}
		
		if (adv == AdviceState.NONE)
			return adv;

		int findIndex = System.Array.FindIndex(lastAdvices, (AdviceForUnit obj) => { return obj.statId == unit.statId; });

		AdviceForUnit storedAdvice = findIndex == -1 ? new AdviceForUnit { statId = unit.statId } : lastAdvices[findIndex];

		if (findIndex == -1)
		{
			IgUtils.ArrayAppend(ref lastAdvices, storedAdvice);
		}

		if (storedAdvice.adv_1 != AdviceState.NONE && (storedAdvice.adv_2 != AdviceState.NONE || storedAdvice.adv_1 == adv))
		{
			return AdviceState.NONE;
		}

		if (storedAdvice.adv_1 == AdviceState.NONE)
		{
			storedAdvice.adv_1 = adv;
		}
		else
		{
			storedAdvice.adv_2 = adv;
		}

		return adv;
	}

	/// <summary>
	/// Skipped when the panel is closed, the game is paused or not in combat, stats are missing,
	/// difficulty is ELITE or higher, or the unit is null, dead or not an ally. It waits while the
	/// panel is half-hidden, gathers candidates for the advice kind and yields one frame before
	/// sorting. advicing is cleared on every exit after it is set.
	/// </summary>
	IEnumerator ItemAdvices(IgUnit unit)
	{
		if (panelState == PanelState.CLOSED || (IgSingletonMonoBehaviour<IgGame>.isInstantiated
		    && (IgSingletonMonoBehaviour<IgGame>.i.isPaused || IgSingletonMonoBehaviour<IgGame>.i.gameState != IgGameState.COMBAT))
		    || ! IgSingletonClassic<IgStats>.isInstantiated)
		{
			yield break;
		}

		if (IgSingletonMonoBehaviour<IgGame>.i.missionParams != null && IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty >= IgDifficulty.ELITE)
		{
			yield break;
		}

		if (unit == null || unit.dead || ! IgDatabase.IsUnitAlly(unit.statId))
		{
			yield break;
		}

		AdviceState adv = CheckAdvice(unit);

		if (adv == AdviceState.NONE)
		{
			yield break;
		}

		advicing = true;

		while (panelState == PanelState.READY_TO_OPEN)
		{
			yield return null;
		}

		List<IgSkill> skills = new List<IgSkill>();

		switch (adv)
		{
			case AdviceState.ARMOR:
			{
				foreach (Element el in elements)
				{
					IgSkill item = GetArmorSkill(el.Id, unit);

					if (item != null)
					{
						skills.Add(item);
					}
				}

				yield return null;

				if (skills.Count > 0)
				{
					// Candidates have negative pierce, so ascending order puts the most negative
					// first; ties go to the cheaper item.
					skills.Sort(delegate(IgSkill x, IgSkill y)
					{
						int cmp = x.pierce - y.pierce;

						if (cmp != 0)
							return cmp;

						return PriceComparer(x, y);
					});
				}

				break;
			}

			case AdviceState.HEALTH:
			{
				foreach (Element el in elements)
				{
					IgSkill item = GetHealthSkill(el.Id, unit);

					if (item != null)
					{
						skills.Add(item);
					}
				}

				yield return null;

				if (skills.Count > 0)
				{
					// Candidates have negative actualTargetDamage, so ascending order puts the
					// largest heal first, then the cheaper item.
					skills.Sort(delegate(IgSkill x, IgSkill y)
					{
						int cmp = x.actualTargetDamage - y.actualTargetDamage;

						if (cmp != 0)
							return cmp;
						
						return PriceComparer(x, y);
					});
				}

				break;
			}

			case AdviceState.AP:
			{
				foreach (Element el in elements)
				{
					IgSkill item = GetApRecoverySkill(el.Id, unit);
					
					if (item != null)
					{
						skills.Add(item);	
					}
				}

				yield return null;

				if (skills.Count > 0)
				{
					skills.Sort(delegate(IgSkill x, IgSkill y)
					{
						// Negated so the largest AP gain comes first; ties go to the cheaper item.
						int cmp = x.ApChangeCurrent(unit) - y.ApChangeCurrent(unit);
						
						if (cmp != 0)
							return -cmp;
						
						return PriceComparer(x, y);
					});
				}
				
				break;
			}
				
			case AdviceState.CUSTOM:
			{
				// CUSTOM suggests the item this unit has used most, among slots that pass
				// IsItem(true) and are not armour, heal or AP items; skipped slots keep a count of
				// 0. Indices are sorted by descending use, and the first with stock is taken, only
				// if some count is above 0.
				int[] used = new int[elements.Count];
				int[] sorted = new int[elements.Count];
				bool hasUsed = false;

				for (int i = 0; i < used.Length; i++)
				{
					sorted[i] = i;
					IgDatabase.ShopItem sh = IgSingletonClassic<IgDatabase>.i.FindShopItemById(elements[i].Id);

					if (sh == null || ! sh.IsItem(true))
						continue;

					if (GetArmorSkill(sh.id, unit) != null ||
					    GetHealthSkill(sh.id, unit) != null ||
					    GetApRecoverySkill(sh.id, unit) != null)
					{
						continue;
					}

					used[i] = IgSingletonClassic<IgStats>.i.GetSkillUsedCount(elements[i].Id, unit.statId);

					if (used[i] > 0)
						hasUsed = true;
				}

				yield return null;

				System.Array.Sort<int>(sorted, delegate(int x, int y)
				{
					return used[y] - used[x];
				});

				if (hasUsed)
				{
					for (int i = 0; i < used.Length; i++)
					{
						if (IgSingletonClassic<IgPlayerProfile>.i.GetAvailableShopItemCount(elements[sorted[i]].Id) > 0)
						{
							skills.Add(IgUnitParams.CreateItemSkill(elements[sorted[i]].Id, unit));
							break;
						}
					}
				}

				break;
			}
		}

		if (skills.Count == 0)
		{
			advicing = false;
			yield break;
		}

		IgSkill adviceItem = FindAdviceItem(skills);

		if (adviceItem != null)
		{
			yield return StartCoroutine(ShowAdviceItem(adviceItem.id, true, false));
		}

		advicing = false;
	}

	/// <summary>
	/// Compares only the first pack's price of each shop item.
	/// </summary>
	int PriceComparer(IgSkill x, IgSkill y)
	{
		IgDatabase.ShopItem xi = IgSingletonClassic<IgDatabase>.i.FindShopItemById(x.id);
		IgDatabase.ShopItem yi = IgSingletonClassic<IgDatabase>.i.FindShopItemById(y.id);

		return IgCurrencyConverter.Price.Compare(xi.packs[0].price, yi.packs[0].price);
	}

	/// <summary>
	/// Candidate only when the item is available, its item and character levels are within the
	/// unit's level, and its built skill has negative pierce.
	/// </summary>
	IgSkill GetArmorSkill(string id, IgUnit unit)
	{
		IgDatabase.ShopItem shopItem = IgSingletonClassic<IgDatabase>.i.FindShopItemById(id);

		if (shopItem == null || ! shopItem.IsItem(false) || ! shopItem.IsAvailable())
			return null;

		IgDatabase.Skill skill = IgSingletonClassic<IgDatabase>.i.FindSkill(id);

		if (skill == null)
			return null;

		if (shopItem.item_level > unit.parms.level || skill.item_character_level > unit.parms.level)
			return null;
		
		IgSkill item = IgUnitParams.CreateItemSkill(id, unit);


		if (item == null || item.pierce >= 0)
			return null;

		return item;
	}

	/// <summary>
	/// Same gates as GetArmorSkill, but the skill must have negative actualTargetDamage.
	/// </summary>
	IgSkill GetHealthSkill(string id, IgUnit unit)
	{
		IgDatabase.ShopItem shopItem = IgSingletonClassic<IgDatabase>.i.FindShopItemById(id);
		
		if (shopItem == null || ! shopItem.IsItem(false) || ! shopItem.IsAvailable())
			return null;
		
		IgDatabase.Skill skill = IgSingletonClassic<IgDatabase>.i.FindSkill(id);
		
		if (skill == null)
			return null;
		
		if (shopItem.item_level > unit.parms.level || skill.item_character_level > unit.parms.level)
			return null;

		IgSkill item = IgUnitParams.CreateItemSkill(id, unit);
		
		if (item == null || item.actualTargetDamage >= 0)
			return null;
		
		return item;
	}

	/// <summary>
	/// Same gates as GetArmorSkill, but the skill must raise the unit's current AP.
	/// </summary>
	IgSkill GetApRecoverySkill(string id, IgUnit unit)
	{
		IgDatabase.ShopItem shopItem = IgSingletonClassic<IgDatabase>.i.FindShopItemById(id);
		
		if (shopItem == null || ! shopItem.IsItem(false) || ! shopItem.IsAvailable())
			return null;
		
		IgDatabase.Skill skill = IgSingletonClassic<IgDatabase>.i.FindSkill(id);
		
		if (skill == null)
			return null;
		
		if (shopItem.item_level > unit.parms.level || skill.item_character_level > unit.parms.level)
			return null;
		
		IgSkill item = IgUnitParams.CreateItemSkill(id, unit);

		if (item == null || item.ApChangeCurrent(unit) <= 0)
			return null;
		
		return item;
	}

	/// <summary>
	/// Prefers the first sorted candidate the player already owns. Otherwise, when the last
	/// candidate's first-pack price passes CheckCurrency, it returns the entry ArrayMinIndex picks
	/// with PriceComparer, or the last entry when that gives -1. Otherwise it returns null.
	/// </summary>
	IgSkill FindAdviceItem(List<IgSkill> skills)
	{
		for (int i = 0; i < skills.Count; i++)
		{
			if (IgSingletonClassic<IgPlayerProfile>.i.GetAvailableShopItemCount(skills[i].id) > 0)
			{
				return skills[i];
			}
		}

		IgDatabase.ShopItem it = IgSingletonClassic<IgDatabase>.i.FindShopItemById(skills[skills.Count - 1].id);

		if (it == null || ! IgCurrencyConverter.CheckCurrency(it.packs[0].price))
			return null;

		int index = IgUtils.ArrayMinIndex(skills, PriceComparer);

		if (index != -1)
		{
			return skills[index];
		}

		return skills[skills.Count - 1];
	}

	/// <summary>
	/// Stopped coroutines never reach their own cleanup, so the flags they would clear are reset
	/// here.
	/// </summary>
	void StopAllScriptCoroutines()
	{
		StopAllCoroutines();
		advicing = false;
		coroutineScroll = false;
	}

	/// <summary>
	/// gen stops other coroutines without resetting their flags. After the scroll settles and 0.75
	/// s passes, the slot flashes, and a further second passes so the caller's advicing flag covers
	/// the whole display.
	/// </summary>
	public IEnumerator ShowAdviceItem(string id, bool effect, bool gen)
	{
		if (gen)
			StopAllCoroutines();

		if (ScrollToItem(id))
		{
			while (scroll.IsScrolling)
			{
				yield return null;
			}

			if (effect)
			{
				yield return new WaitForSeconds(0.75f);
				ShowEffectOnItem(id);
				yield return new WaitForSeconds(1.0f);
			}
			else
			{
				yield return null;
			}
		}
		else
		{
			yield break;
		}
	}

	#endregion

	/// <summary>
	/// One slot. Create instantiates the prefab, runs Initialization on it, adds a rank prefab
	/// under rank_placement and wires a tap and long-tap helper; any failed step returns null.
	/// </summary>
	[ComponentsAllToGet]
	public class Element : IgPrefabClassConstructor
	{
		/// <summary>
		/// Starts at -1 so the first UpdateCount sees a change and draws the view even for a count
		/// of 0.
		/// </summary>
		int _count = - 1;

		/// <summary>
		/// Empty until SetInfo; AutoScroll treats an empty id as an unassigned slot.
		/// </summary>
		string _id = string.Empty;
		public string Id {
			get { return _id; }
		}

		[ComponentNotToGet]
		public UIListItemContainer	container;
		public RalreVoInputHelper		button;
		
		UIPanel effect;

		IgAutoSetupIcon 	icon;
		IgAutoSetupIcon	green;

		PackedSprite 		count_bg;
		SpriteText			count;
		
		[GameObjectToGet]
		GameObject		rank_placement;

		[ComponentNotToGet]
		IgUnitRankPrefab rank;

		GameObject go;

		public IgActionButtonInputHelper inputHelper;
		/// <summary>
		/// Set by UpdateForUnit; a gray slot cannot be used, shows the off count style and plays no
		/// effect.
		/// </summary>
		bool gray = false;
		int _level = 0;
		bool _grind = false;
		bool useOnDead = false;

		System.Action<string> toShopAction;

		public UIListItemContainer Create(GameObject prefab, GameObject rankPrefab, float timeToHoldButtonBeforeAction, float timeToShowItemInfo, System.Action<string> shopAction)
		{
			go = UnityEngine.Object.Instantiate(prefab) as GameObject;

			if (!Initialization(go))
			{
				return null;
			}
			
			count.Text = "0";

			GameObject rankObject = Radical.AddChild(rank_placement, rankPrefab.transform);
			if (rankObject == null)
			{
				return null;
			}
			rankObject.transform.localPosition = new Vector3(0, 0, -0.1f);
			rank = rankObject.GetComponent<IgUnitRankPrefab>();
			if (rank == null)
			{
				return null;
			}
			container = go.GetComponent<UIListItemContainer>();

			if (container == null)
			{
				return null;
			}
			container.ScanChildren();

			// A tap counts only after the minimum hold period, and holding for timeToShowItemInfo
			// shows item info instead. IgItemGamePlay.LateUpdate drives the helper.
			inputHelper = new IgActionButtonInputHelper();
			inputHelper.useMinimalTapPeriod = true;
			inputHelper.minimumTapPeriod = timeToHoldButtonBeforeAction;
			inputHelper.useOwnTimeToLongTap = true;
			inputHelper.ownTimeToLongTap	= timeToShowItemInfo;
			inputHelper.isDoubleNotLongTap  = false;

			inputHelper.tapAction 		= Click;
			inputHelper.longTapAction	= ShowItemInfo;

			button.Control.AddInputDelegate(inputHelper.InputHandler);
   
			toShopAction = shopAction;
			
			return container;
		}

		/// <summary>
		/// Caches the item's level, grind flag and use-on-dead flag for the per-tap checks, then
		/// refreshes the count.
		/// </summary>
		public void SetInfo(string id)
		{
			if (id == _id)
			{
				return;
			}
			_id = id;
			icon.SetupIcon(id);
			IgDatabase.ShopItem shopItem = IgSingletonClassic<IgDatabase>.i.FindShopItemById(_id);
			_level = shopItem.item_level;
			_grind = shopItem.IsGrind();
			useOnDead = shopItem.useOnDead;
			UpdateCount();
		}
		
		public void UpdateCount()
		{
			int newCount = IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(_id);

			if (newCount == _count)
			{
				return;
			}

			_count = newCount;
			SetCountView();
		}

		/// <summary>
		/// The "on" animation and the yellow tint (255, 255, 76) show only for a stock above 0 on a
		/// usable slot; otherwise the slot is white and "off".
		/// </summary>
		void SetCountView()
		{
			count.Text = _count.ToString();

			count_bg.PlayAnim(_count > 0 && ! gray ? "on" : "off");
			count_bg.SetColor(_count == 0 || gray ? Color.white : (Color)new Color32(255, 255, 76, 255));
		}

		public bool BlockForUnit(IgUnit unit)
		{
			return unit == null
				|| (unit.dead && ! useOnDead)
				|| (unit.completelyDead && ! unit.canResurrectByPhoenix)
				|| ! IgDatabase.IsUnitAlly(unit.statId);
		}

		/// <summary>
		/// A null unit is caught by BlockForUnit before unit.parms is read; an item level above the
		/// unit's level also grays the slot.
		/// </summary>
		public void UpdateForUnit(IgUnit unit)
		{
			gray = BlockForUnit(unit) || _level > unit.parms.level;

			icon.grayRegim = gray;
			icon.SetupIcon(icon.icontag);

			green.grayRegim = gray;
			green.SetupIcon(green.icontag);

			rank.Hide();

			SetCountView();
		}

		/// <summary>
		/// Grays the visuals without touching gray, so the next UpdateForUnit restores the real
		/// state; slots already gray are left alone.
		/// </summary>
		public void WaitBusy()
		{
			if (gray)
				return;

			icon.grayRegim = true;
			icon.SetupIcon(icon.icontag);
			
			green.grayRegim = true;
			green.SetupIcon(green.icontag);

			count_bg.PlayAnim("off");
			count_bg.SetColor(Color.white);
		}
	
		/// <summary>
		/// Ignored while a list scrolls, actions are blocked, long info is open or the unit cannot
		/// take items. With stock, reason starts as NotEnoughLevel. A normal item gets a skill
		/// checked by CanUseSkill, or Other when no skill exists or the tutorial blocks non-phoenix
		/// items. A grind item needs a zone at the unit's cell. Any tooltip is shown instead of
		/// use. Without stock, the shop opens on this item.
		/// </summary>
		public void Click()
		{
			if (IgSingletonMonoBehaviour<RalreVoManager>.isInstantiated && IgSingletonMonoBehaviour<RalreVoManager>.i.IsScrollingList())
			{
				return;
			}

			if (IgUnitActionsUI.IsActionsBlocked())
				return;

			if (IgSingletonMonoBehaviour<IgUnitInfoLong>.isInstantiated && IgSingletonMonoBehaviour<IgUnitInfoLong>.i.IsShow)
				return;
				
			IgUnit unit = IgItemGamePlay.AllyUnit();

			if (BlockForUnit(unit))
			{
				return;
			}

			if (_count > 0)
			{
				IgCombat.CantUseSkill reason = IgCombat.CantUseSkill.NotEnoughLevel;

				IgSkill skill = null;

				if (_level <= unit.parms.level && ! _grind)
				{
					skill = IgUnitParams.CreateItemSkill(_id, unit);

					if (skill != null && (! IgTutorialHacks.blockUnitItem || skill.isPhoenix))
						reason = IgSingletonMonoBehaviour<IgCombat>.i.CanUseSkill(skill, unit, unit.coord);
					else
						reason = IgCombat.CantUseSkill.Other;
				}

				IgGrindZone zoneToGrind = null;
				
				if (_level <= unit.parms.level && _grind)
   	            {
					if (IgGrindZone.CanUseItem(Id, unit.coord, out zoneToGrind))
					{
						reason = IgCombat.CantUseSkill.None;
					}
					else
					{
						reason = IgCombat.CantUseSkill.NoGrindZone;
					}
				}

				IgLocString shortTooltip = IgCombatUI.CantUseSkillTooltip(reason, skill);

				if (shortTooltip != null)
				{
					IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(unit, shortTooltip);
				}
				else if (_grind && zoneToGrind != null && reason == IgCombat.CantUseSkill.None)
				{
					zoneToGrind.UseItem(Id, unit);
					UpdateCount();
				}
				else if (skill != null && ! gray && reason == IgCombat.CantUseSkill.None)
				{
					IgSingletonMonoBehaviour<IgCombat>.i.TryUseItem(unit, skill, _id);
					
					if (skill.isPhoenix)
					{
						IgSingletonMonoBehaviour<IgCombatUI>.i.HideDefeatBox();
					}
					UpdateCount();
				}
			}
			else if (toShopAction != null)
			{
				toShopAction(_id);
			}
		}

		/// <summary>
		/// show is true on a long tap and false otherwise; the info panel is anchored 80 units
		/// above the button.
		/// </summary>
		public void ShowItemInfo(bool show)
		{
			if (!IgGuideDialog.IsSkillInfoAvailable())
			{
				return;
			}
			if (!IgSingletonMonoBehaviour<IgUnitInfoLong>.isInstantiated)
			{
				return;
			}

			if (IgSingletonMonoBehaviour<IgGame>.isInstantiated && IgSingletonMonoBehaviour<IgGame>.i.isPaused)
			{
				return;
			}

			if (show)
			{
				IgUnit unit = IgItemGamePlay.AllyUnit();

				if (unit == null)
				{
					return;
				}

				IgSkill skill = IgUnitParams.CreateItemSkill(_id, unit);

				if (skill == null)
				{
					return;
				}
				IgSingletonMonoBehaviour<IgUnitInfoLong>.i.ShowBottomAnchored(button.transform.position + new Vector3(0, 80, 0), skill);
			}
			else
			{
				IgSingletonMonoBehaviour<IgUnitInfoLong>.i.StandartHide();
			}
		}

		/// <summary>
		/// Flashes only a usable slot whose icon is active, rendered and has a clip rect at least 1
		/// unit in each dimension.
		/// </summary>
		public void PlayEffect()
		{
			if (gray)
				return;

			if (icon == null || !Util.IsActiveSafe(icon.gameObject))
			{
				return;
			}

			if (icon.renderer == null || !icon.renderer.enabled)
			{
				return;
			}

			Rect valueRect = icon.sprite.ClipRect;
			
			if (Mathf.Abs(valueRect.width) < 1f || Mathf.Abs(valueRect.height) < 1f)
			{
				return;
			}

			if (effect != null)
				effect.BringIn();
		}
	}
}
