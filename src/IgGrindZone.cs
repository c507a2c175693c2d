/*
 * Drives a mission zone that rewards the player once a matching key item is used inside it. On
 * start it looks up the zone's database entry, registers for game events and joins a static list
 * of live zones. Game events only raise a flag; LateUpdate turns that flag, or a change in the
 * hide condition, into one run of the indication coroutine, which shows a star over the locator
 * and may point the items panel at a key item. CanUseItem searches the static list for a zone that
 * accepts an item at a cell, and UseItem then spends the item, records the use, grants a random
 * chest item and plays the reward cutscene.
 */
using UnityEngine;
using System.Collections;
using System;

[RequireComponent(typeof(StoreInformation))]
[SaveGameSerialize]
public class IgGrindZone : MonoBehaviour
{
    [DoNotSerialize]
    public IgZone zone;
    [DoNotSerialize]
    public GameObject uiPrefab;
    [DoNotSerialize]
    public GameObject itemPrefab;
    [DoNotSerialize]
    private IgDatabase.GrindZone grindCopy;
    [DoNotSerialize]
    private bool wasStarted;
    [DoNotSerialize]
    public GameObject locator;

    /// <summary>
    /// The only serialized field: set once an item was used here or the profile already records
    /// this use_once zone as spent; it turns the star to STAR_OFF and makes CanUseItem and UseItem
    /// skip the zone.
    /// </summary>
    [Serialize]
    private bool wasActivated;
    /// <summary>
    /// Set by events, deserialization and UseItem, consumed by LateUpdate, which starts the
    /// coroutine; the coroutine clears it first thing.
    /// </summary>
    [DoNotSerialize]
    private bool needUpdateIndication;
    /// <summary>
    /// True while the coroutine is past its hide check, so LateUpdate starts no overlapping run and
    /// ProcessTap ignores taps.
    /// </summary>
    [DoNotSerialize]
    private bool processUpdate;
    /// <summary>
    /// Last hide result the coroutine applied; LateUpdate compares it with a fresh CheckNeedHide to
    /// notice when the condition flips.
    /// </summary>
    [DoNotSerialize]
    private bool hidden;
    [DoNotSerialize]
    public string grindZoneId = string.Empty;
    /// <summary>
    /// Passed to the player profile, together with mission ident and difficulty, as the key for
    /// this zone's use record.
    /// </summary>
    [DoNotSerialize]
    public string unicId = string.Empty; // id уникальный для этих GrindZone в миссии

    [DoNotSerialize]
    private GrindIndicator[] indicators = new GrindIndicator[0];
    [DoNotSerialize]
    private float rotateDelta = 40.0f;

    private void Start()
    {
        if (wasStarted)
        {
            return;
        }
        wasStarted = true;

        StoreInformation.CheckSerializationEnabled(this);

        // Without a UI prefab the zone registers no event handler and no instance entry, and
        // LateUpdate bails because grindCopy stays null.
        if (uiPrefab == null)
        {
            return;
        }

        grindCopy = IgSingletonClassic<IgDatabase>.i.GetGrindZoneById(grindZoneId);
        if (grindCopy == null)
        {
            return;
        }

        IgGameEvent.AddHandler(OnGameEvent);
        needUpdateIndication = true;
        // Registration is unique, so a repeated Start call cannot list the zone twice in the
        // shared array.
        IgUtils.ArrayAppendUnique(ref instances, this);
    }
    private void OnDestroy()
    {
        // Unregisters from the static list and event handlers so CanUseItem and later events no
        // longer reach this zone.
        IgUtils.ArrayRemove(ref instances, this);
        IgGameEvent.RmHandler(OnGameEvent);
    }

    [DoNotSerialize]
    private static IgGrindZone[] instances = null;

    /// <summary>
    /// Rebuilds the on-screen star in stages: hide all panels if CheckNeedHide says so; otherwise
    /// dismiss and wait out old panels of a different count, build one panel, set its icon, tap
    /// handler and question mark, bring it in and wait for the transition; then, if allied units
    /// stand in an unused zone and the items panel is open, wait for scrolling to stop and run the
    /// panel's advice for the first held key item.
    /// </summary>
    private IEnumerator UpdateIndicationCoroutine()
    {
        // Cleared before any yield, so events arriving during this run leave a fresh request that
        // LateUpdate picks up once processUpdate drops.
        needUpdateIndication = false;

        // Если зона заблокирована или управление не у игрока, то прячем.
        bool needHide = CheckNeedHide();
        if (needHide)
        {
            if (indicators != null && indicators.Length > 0)
            {
                for (int i = 0; i < indicators.Length; i++)
                {
                    indicators[i].panel.Dismiss();
                }
            }
            hidden = true;
            // Leaves processUpdate untouched, so LateUpdate runs again only on a new request or
            // when the hide condition changes.
            yield break;
        }

        hidden = false;
        processUpdate = true;

        int indicationSize = 1;
        CheckActivation();

        IgUnit[] allies = null;

        // Allies are gathered only for an unused zone; a non-empty result later triggers the items
        // panel advice.
        if (!wasActivated)
        {
            allies = zone.FindUnitsInZone(IgUnit.Side.Team1, true);
        }

        // True only when panels already exist and their count differs from the target; with
        // indicationSize fixed at 1 this stays false once the first panel is built.
        bool needResize = indicators != null && indicators.Length != indicationSize && indicators.Length > 0;
        if (needResize)
        {
            for (int i = 0; i < indicators.Length; i++)
            {
                indicators[i].panel.Dismiss();
            }
            bool needWait = true;
            // Yields each frame until no old panel is transitioning, so they finish dismissing
            // before ResizeIndication destroys them.
            while (needWait)
            {
                needWait = false;
                for (int i = 0; i < indicators.Length; i++)
                {
                    if (indicators[i].panel.IsTransitioning)
                    {
                        needWait = true;
                        break;
                    }
                }
                yield return null;
            }
        }

        yield return null;

        // On the first run this creates the panel already dismissed, so the BringIn below animates
        // it in from hidden.
        ResizeIndication(indicationSize);

        indicators[0].icon.SetupIcon(wasActivated ? "STAR_OFF" : "STAR_ON");
        indicators[0].button.Clicked = () => 
        {
            ProcessTap(grindZoneId);
        };

        // Ends true if the items panel lists any of the zone's key items; the loop stops at the
        // first match.
        bool hasItem = false;

        if (IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated && IgSingletonMonoBehaviour<IgCombatUI>.i.ItemsPanel != null)
        {
            var panel = IgSingletonMonoBehaviour<IgCombatUI>.i.ItemsPanel;
            if (panel.elements != null)
            {
                string[] keyItems = grindCopy.key_items;
                for (int i = 0; i < keyItems.Length; ++i)
                {
                    string item = keyItems[i];
                    hasItem = panel.elements.FindIndex((obj) => obj.Id == item) != -1;
                    if (hasItem)
                    {
                        break;
                    }
                }
            }
        }
        // A question mark shows while the player holds none of the key items and clears once one
        // appears on the panel.
        indicators[0].text.Text = hasItem ? string.Empty : "?";

        for (int i = 0; i < indicationSize; i++)
        {
            indicators[i].panel.BringIn();
        }

        // needWait is read after the yield, so the loop always spends at least one frame and exits
        // once a check finds no panel transitioning.
        while (true)
        {
            bool needWait = false;
            for (int i = 0; i < indicationSize; i++)
            {
                if (indicators[i].panel.IsTransitioning)
                {
                    needWait = true;
                    break;
                }
            }

            yield return null;

            if (!needWait)
            {
                break;
            }
        }

        // Advice runs only when the zone was unused and at least one allied Team1 unit stood in it
        // at the start of this run; for an activated zone allies stays null.
        bool needScroll = allies != null && allies.Length > 0;

        if (needScroll)
        {
            IgItemGamePlay itemsPanel = IgSingletonMonoBehaviour<IgCombatUI>.i.ItemsPanel;
            if (itemsPanel != null && itemsPanel.elements != null && itemsPanel.elements.Count > 0 && itemsPanel.GetCurrentShowState() == IgItemGamePlay.PanelState.OPENED)
            {
                // Index in key_items of the first key item found on the panel, so key_items order
                // sets priority; e.g. key_items [A, B] with only B held gives 1.
                int itemIndex = -1;
                for (int i = 0; i < grindCopy.key_items.Length; i++)
                {
                    if (itemsPanel.elements.FindIndex(obj => obj.Id == grindCopy.key_items[i]) != -1)
                    {
                        itemIndex = i;
                        break;
                    }
                }

                if (itemIndex != -1)
                {
                    // Short pause, then wait for any running scroll to stop; the advice coroutine
                    // runs to its end before the run is marked finished.
                    yield return new WaitForSeconds(0.15f);

                    while (itemsPanel.scroll.IsScrolling)
                    {
                        yield return null;
                    }

                    var advice = itemsPanel.ShowAdviceItem(grindCopy.key_items[itemIndex], true, false);
                    yield return StartCoroutine(advice);
                }
            }
        }

        // Reached only on the shown path; clearing it lets LateUpdate and ProcessTap act again.
        processUpdate = false;
    }

    /// <summary>
    /// Grows or shrinks indicators to size: surplus panel objects are destroyed through
    /// RalreVoManager when it exists or with DestroyImmediate otherwise, new ones are built from
    /// uiPrefab and dismissed at once, then every panel is rotated about z into a fan centred on
    /// zero.
    /// </summary>
    private void ResizeIndication(int size)
    {
        int oldSize = indicators.Length;
        if (oldSize > size)
        {
            for (int i = oldSize - 1; i >= size; i--)
            {
                if (IgSingletonMonoBehaviour<RalreVoManager>.isInstantiated)
                {
                    IgSingletonMonoBehaviour<RalreVoManager>.i.DestroyGameObject(indicators[i].obj);
                }
                else
                {
                    DestroyImmediate(indicators[i].obj);
                }
                // Nulls the slot before Array.Resize truncates the array.
                indicators[i] = null;
            }
            Array.Resize(ref indicators, size);
        }

        if (oldSize < size)
        {
            Array.Resize(ref indicators, size);
            for (int i = oldSize; i < size; i++)
            {
                indicators[i] = new GrindIndicator();
                indicators[i].Create(gameObject, uiPrefab);

                indicators[i].locator = locator;
                // Hidden immediately so the coroutine's BringIn plays the full entrance.
                indicators[i].panel.DismissImmediate();
            }
        }

        for (int i = 0; i < size; i++)
        {
            var item = indicators[i];
            // Angles are centred on zero: for size 3 and rotateDelta 40 the loop gives -40, 0 and
            // 40; a single panel gets 0.
            float angle = -rotateDelta * (size - 1) / 2.0f + i * rotateDelta;
            item.panel.transform.localEulerAngles = new Vector3(0, 0, angle);
        }
    }

    /// <summary>
    /// One-way: sets wasActivated when the entry is use_once and the profile holds at least one
    /// recorded use for this mission ident, difficulty and unicId; without a game and mission
    /// params it does nothing, and a zone without use_once is never activated here.
    /// </summary>
    private void CheckActivation()
    {
        if (wasActivated)
        {
            return;
        }

        if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated || IgSingletonMonoBehaviour<IgGame>.i.missionParams == null || IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission == null)
        {
            return;
        }

        IgDatabase.Mission currentMission = IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission;
        IgMissionDifficulty currentDifficulty = IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty;

        int usedSave = IgSingletonClassic<IgPlayerProfile>.i.GetGrindZoneUsed(currentMission.ident, currentDifficulty, unicId);
        if (grindCopy.use_once && usedSave >= 1)
        {
            wasActivated = true;
        }
    }
    /// <summary>
    /// Returns true, meaning hide, when IgGame, IgCombat or IgCombatUI is missing, the game is
    /// paused, the current combat side is not player-controlled, or the unit info view is open.
    /// </summary>
    private bool CheckNeedHide()
    {
        if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated || !IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
        {
            return true;
        }
        if (IgSingletonMonoBehaviour<IgGame>.i.isPaused || !IgSingletonMonoBehaviour<IgCombat>.i.IsControledByPlayer(IgSingletonMonoBehaviour<IgCombat>.i.side))
        {
            return true;
        }
        if (!IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated || IgSingletonMonoBehaviour<IgCombatUI>.i.IsUnitInfoOpen())
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Ignores taps while hidden, with no panels, during or before an indication update, while any
    /// panel is transitioning, or once the zone is activated.
    /// </summary>
    private void ProcessTap(string id)
    {
        if (hidden || CheckNeedHide())
        {
            return;
        }

        if (indicators == null || indicators.Length == 0)
        {
            return;
        }

        if (processUpdate || needUpdateIndication)
        {
            return;
        }

        for (int i = 0; i < indicators.Length; i++)
        {
            if (indicators[i].panel.IsTransitioning)
            {
                return;
            }
        }

        if (wasActivated)
        {
            return;
        }

        if (id == grindZoneId)
        {
            return;
        }
    }

    /// <summary>
    /// Skips everything during deserialization and until zone, locator and database entry are in
    /// place; otherwise, when no update is running, starts the coroutine on a pending request or
    /// when CheckNeedHide disagrees with hidden, e.g. the game pauses while the star is shown.
    /// </summary>
    private void LateUpdate()
    {
        if (LevelSerializer.IsDeserializing)
        {
            return;
        }

        if (gameObject == null || grindCopy == null || zone == null || locator == null)
        {
            return;
        }

        if (!processUpdate)
        {
            if (needUpdateIndication || hidden != CheckNeedHide())
            {
                StartCoroutine(UpdateIndicationCoroutine());
            }
        }
    }
    /// <summary>
    /// Only raises needUpdateIndication and leaves the work to LateUpdate; each matching case
    /// returns at once.
    /// </summary>
    public void OnGameEvent(IgGameEvent e)
    {
        if (!wasStarted)
        {
            Start();
        }

        var cellEvent = (e as IgGameEvent.UnitInCell);
        // Counts only allies whose original side is Team1, and reacts when either the new or the
        // previous cell lies in the zone, so both entering and leaving refresh the star.
        if (cellEvent != null && IgDatabase.IsUnitAlly(cellEvent.unit.statId) && cellEvent.unit.originalSide == IgUnit.Side.Team1)
        {
            if (zone.Check(cellEvent.newCell) || zone.Check(cellEvent.prevCell))
            {
                needUpdateIndication = true;
                return;
            }
        }

        var start = (e as IgGameEvent.StartTurn);
        if (start != null)
        {
            needUpdateIndication = true;
            return;
        }

        var dead = (e as IgGameEvent.Death);
        // A death matters only for such an ally lying in the zone, since it can change whether
        // allies stand there.
        if (dead != null && IgDatabase.IsUnitAlly(dead.victim.statId) && dead.victim.originalSide == IgUnit.Side.Team1 && zone.Check(dead.victim.coord))
        {
            needUpdateIndication = true;
            return;
        }
    }

    /// <summary>
    /// After loading a save, runs Start if needed and requests a refresh so the star matches the
    /// restored wasActivated.
    /// </summary>
    private void OnDeserialized()
    {
        if (!wasStarted)
        {
            Start();
        }
        needUpdateIndication = true;
    }

    /// <summary>
    /// Finds the first registered zone where item can be used at coord: the item must be a known,
    /// available shop item of item and grind type, and a zone qualifies when it has an entry and a
    /// zone, stays unused after CheckActivation, lists item in key_items and contains coord.
    /// Returns false with gz null when nothing matches; array order decides between overlapping
    /// zones.
    /// </summary>
    public static bool CanUseItem(string item, IgCoord coord, out IgGrindZone gz)
    {
        gz = null;
        if (string.IsNullOrEmpty(item) || !coord.isValid)
        {
            return false;
        }

        if (instances == null || instances.Length == 0)
        {
            return false;
        }

        IgDatabase.ShopItem itemCopy = IgSingletonClassic<IgDatabase>.i.FindShopItemById(item);
        {
            if (itemCopy == null || !itemCopy.IsAvailable() || !itemCopy.IsItem() || !itemCopy.IsGrind())
            {
                return false;
            }
        }

        for (int i = 0; i < instances.Length; i++)
        {
            IgGrindZone instance = instances[i];
            if (instance == null || instance.grindCopy == null || instance.zone == null)
            {
                continue;
            }

            // Refreshes activation from the profile before testing it, so a use recorded elsewhere
            // excludes the zone.
            instance.CheckActivation();
            if (instance.wasActivated)
            {
                continue;
            }

            if (instance.grindCopy.key_items == null || Array.FindIndex(instance.grindCopy.key_items, (obj) => obj == item) == -1)
            {
                continue;
            }

            if (!instance.zone.Check(coord))
            {
                continue;
            }

            gz = instance;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rechecks activation and item membership, then needs live mission params; on success spends
    /// one of the item, records the use, marks the zone activated, draws a random chest item from
    /// the entry and adds it to the profile, which yields the price and added item id shown by the
    /// reward cutscene.
    /// </summary>
    public void UseItem(string item, IgUnit unit)
    {
        CheckActivation();

        if (wasActivated || grindCopy == null || grindCopy.key_items == null)
        {
            return;
        }

        if (Array.FindIndex(grindCopy.key_items, (obj) => obj == item) == -1)
        {
            return;
        }

        if (!IgSingletonMonoBehaviour<IgGame>.isInstantiated || IgSingletonMonoBehaviour<IgGame>.i.missionParams == null || IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission == null)
        {
            return;
        }

        IgDatabase.Mission currentMission = IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission;
        IgMissionDifficulty currentDifficulty = IgSingletonMonoBehaviour<IgGame>.i.missionParams.difficulty;

        // The item is spent and the use recorded before the reward is added or shown.
        IgSingletonClassic<IgPlayerProfile>.i.SpentShopItem(item, 1);
        IgSingletonClassic<IgPlayerProfile>.i.SetGrindZoneUsed(currentMission.ident, currentDifficulty, unicId);

        wasActivated = true;

        IgDatabase.ChestItem res = grindCopy.GetRandomItem();
        IgCurrencyConverter.Price price = null;
        string additem = string.Empty;
        IgChestStorage.AddChestItemToProfile(res, null, out price, out additem);

        StartCoroutine(UseItemCoroutine(unit, price, additem));

        needUpdateIndication = true;
    }
    /// <summary>
    /// Adds this to IgGame.pause and runs inside a Cutscene scope: turns the unit toward the
    /// locator, waits until it is idle, waits out the use animation, then shows one flying icon per
    /// reward (added item first, then currency) with a balloon each, refreshes the items panel and
    /// removes this from the pause.
    /// </summary>
    private IEnumerator UseItemCoroutine(IgUnit unit, IgCurrencyConverter.Price p, string additem)
    {
        IgSingletonMonoBehaviour<IgGame>.i.pause += this;
        using (new IgMissionScript.Cutscene())
        {
            unit.FaceTarget(locator.transform.position);
            while (unit.IsBusy())
            {
                yield return null;
            }

            yield return new WaitForSeconds(unit.animator.PlayUse());

            string[] elements = null;

            if (!string.IsNullOrEmpty(additem))
            {
                IgUtils.ArrayAppend(ref elements, additem);
            }
            if (p.price > 0)
            {
                // Gems use the currency icon tag; other currencies use a coins tag chosen from the
                // amount.
                string t = p.curr == IgCurrency.Gems ? IgCurrencyConverter.IconTagByPrice(p.curr) : IgChestStorage.GetCoinsTag(p.price);
                IgUtils.ArrayAppend(ref elements, t);
            }

            yield return null;

            for (int i = 0; i < elements.Length; ++i)
            {
                GameObject go = Instantiate(itemPrefab) as GameObject;
                go.transform.position = locator.transform.position;
                go.name = "grind effect";

                UIPanel effect = RalreVoManager.GetComponent<UIPanel>(go, "effect");
                IgAutoSetupIcon icon = RalreVoManager.GetComponent<IgAutoSetupIcon>(go, "icon");

                icon.SetupIcon(elements[i]);
                // The icon stays unrendered while it is set up and its effect panel snaps to
                // dismissed, so the first visible frame is the start of BringIn.
                go.SetRenderableRecursively(false);

                yield return null;

                effect.DismissImmediate();

                yield return null;

                go.SetRenderableRecursively(true);

                effect.BringIn();
                while (effect.IsTransitioning)
                {
                    yield return null;
                }

                yield return null;

                IgSingletonMonoBehaviour<RalreVoManager>.i.DestroyGameObject(go);

                yield return null;

                // The added item gets the something balloon only if it is an available shop item
                // and the nothing balloon otherwise; a currency reward always gets something.
                if (elements[i] == additem)
                {
                    IgDatabase.ShopItem shopItem = IgSingletonClassic<IgDatabase>.i.FindShopItemById(elements[i]);
                    if (shopItem != null && shopItem.IsAvailable())
                    {
                        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(unit, new IgLocString(IgLocTag.TLP_SOMETHING));
                    }
                    else
                    {
                        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(unit, new IgLocString(IgLocTag.TLP_NOTHING));
                    }
                }
                else
                {
                    IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(unit, new IgLocString(IgLocTag.TLP_SOMETHING));
                }

                yield return new WaitForSeconds(1.0f);
            }
        }

        if (IgSingletonMonoBehaviour<IgCombatUI>.isInstantiated && IgSingletonMonoBehaviour<IgCombatUI>.i.ItemsPanel != null)
        {
            IgSingletonMonoBehaviour<IgCombatUI>.i.ItemsPanel.UpdateInfo();
        }

        // Pairs with the += at the start and is reached only when the coroutine runs to its end.
        IgSingletonMonoBehaviour<IgGame>.i.pause -= this;
    }

    [ComponentsAllToGet]
    public class GrindIndicator : IgPrefabClassConstructor
    {
        public RalreVoInputHelper button;

        public IgAutoSetupIcon icon;

        public UIPanel panel;

        public GameObject obj = null;

        public SpriteText text;

        public GameObject locator = null;

        /// <summary>
        /// Projects the locator into viewport space with the combat camera and then into UI space
        /// at obj's current local z; it skips frames without a locator, an active button or a
        /// camera.
        /// </summary>
        public void onLateUpdate()
        {
            if (locator == null || !Util.IsActiveSafe(button.gameObject))
            {
                return;
            }

            Camera combatCamera = IgCamera.getCamera;
            if (combatCamera == null)
            {
                return;
            }

            Vector3 target = combatCamera.WorldToViewportPoint(locator.transform.position);
            Vector3 targetUI = IgSingletonMonoBehaviour<IgCombatUI>.i.ViewportToUISpace(target, obj.transform.localPosition.z);
            obj.transform.localPosition = targetUI;
        }

        public void Create(GameObject parent, GameObject prefab)
        {
            obj = Radical.AddChild(parent, prefab.transform);
            Initialization(obj);
            button.onLateUpdate += onLateUpdate;
        }
    }
}
