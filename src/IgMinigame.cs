/*
 * Runs a timed 3x3 match-and-merge minigame that pays money and possibly a shop item. Show seeds
 * the grid from weighted start probabilities and a layout template. Drags on the slot controls
 * then either swap neighbouring elements or, when two equal mergeable elements meet, merge them,
 * which raises the success chance and banks bonus time. Update counts the timer down and feeds in
 * the banked time. Once time is out and no move animation is in flight, Update calls GameFinish,
 * which rolls the reward and starts a counting coroutine that Update steps each frame. The stop
 * button hides the panel, or, while the reward is counting, makes it finish at once and then hide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Minigame for the combat rewards.
/// </summary>
public class IgMinigame : IgSingletonMonoBehaviour<IgMinigame>
{
    /// <summary>
    /// Returns true if the panel is currently showed.
    /// </summary>
    public bool isShown{ get{ return shown; } }

    /// <summary>
    /// The startup positions file.
    /// </summary>
    private static readonly string startPositionsFile = "Data/MiniGameStartPositions";
    
    /// <summary>
    /// Size of the slots table.
    /// </summary>
    private const int slotsSize = 3;
    
    /// <summary>
    /// Maximum count of the nearest equal elements.
    /// </summary>
    private const int maxEqualElementsCount = 3;

    /// <summary>
    /// Gameplay duration in seconds.
    /// </summary>
    private const int gameTime = 20;

    /// <summary>
    /// The move time.
    /// </summary>
    private const float moveTime = 0.15f; 

    /// <summary>
    /// Speed's factor of the adding an additional time.
    /// </summary>
    private const float addTimeSpeedFactor = 3;
    
    /// <summary>
    /// The slot info.
    /// </summary>
    private class Slot
    {
        /// <summary>
        /// The center to slot.
        /// </summary>
        public Vector3 center;
        /// <summary>
        /// The icon.
        /// </summary>
        public IgAutoSetupIcon icon;
        /// <summary>
        /// The control.
        /// </summary>
        public IgInvisibleControl control;
        /// <summary>
        /// The col index.
        /// </summary>
        public int col;
        /// <summary>
        /// The row index.
        /// </summary>
        public int row;
        /// <summary>
        /// Can this slot be moved?
        /// </summary>
        public bool enabledMove;
        /// <summary>
        /// Is this slot draging?
        /// </summary>
        public bool isDrag;
        /// <summary>
        /// Position of the drag start.
        /// </summary>
        public Vector3 startDragPos;
        /// <summary>
        /// The element in the slot.
        /// </summary>
        public IgDatabase.MiniGameElement element;

        /// <summary>
        /// Resets the position of an icon to the initial position.
        /// </summary>
        public void ResetIconPosition()
        {
            // center is the icon's editor position, so this also clears the z offset that a move
            // adds to the dragged icon.
            icon.gameObject.transform.localPosition = center;
        }

        /// <summary>
        /// Disables the moving.
        /// </summary>
        public void DisableMove()
        {
            // Called on every slot taking part in a move, so no new drag starts on it until
            // OnFinishMove restores enabledMove from the element.
            isDrag = false;
            enabledMove = false;
        }
    }
    
    /// <summary>
    /// The slots table.
    /// </summary>
    private readonly Slot[,] slots = new Slot[slotsSize, slotsSize];

    [SerializeField] private UIPanel[] basePanels;
    [SerializeField] private UIPanel stopButtonPanel;
    [SerializeField] private RalreVoInputHelper stopButton;
    [SerializeField] private SpriteText successProbabilityText;
    [SerializeField] private SpriteText timerText;
    [SerializeField] private UIProgressBar timerProgress;
    /// <summary>
    /// Paired with slotPlaces by index: Start reads slotPlaces at every slotIcons index and puts
    /// index i at row i / 3, column i % 3.
    /// </summary>
    [SerializeField] private IgAutoSetupIcon[] slotIcons;
    [SerializeField] private IgInvisibleControl[] slotPlaces;
    [SerializeField] private SpriteText rewardText;
    [SerializeField] private IgAutoSetupIcon rewardIcon;
    [SerializeField] private SpriteText gameRewardText;
    /// <summary>
    /// Only the first entry is used, as the effect spawned on a merge.
    /// </summary>
    [SerializeField] private GameObject[] effects;

    /// <summary>
    /// Is shown now?
    /// </summary>
    private bool shown = false;
    
    /// <summary>
    /// The panel was initialized.
    /// </summary>
    private bool wasStarted = false;
    
    /// <summary>
    /// The table of the start positions.
    /// </summary>
    private Hashtable startPositionsTable;

    /// <summary>
    /// The success probability.
    /// </summary>
    private int succcessProbability;
    
    /// <summary>
    /// The current timer.
    /// </summary>
    private float currentTimer;

    /// <summary>
    /// Adding to timer time.
    /// </summary>
    private float addToTimer;

    /// <summary>
    /// Count of the moving slots.
    /// </summary>
    private int movingSlots;

    /// <summary>
    /// Showed the finish button flag.
    /// </summary>
    private bool shownFinishButton;

    /// <summary>
    /// Coroutine for the reward.
    /// </summary>
    private IgCoroutine rewardCoroutine;
    
    /// <summary>
    /// Force finish flag.
    /// </summary>
    private bool forceFinish;

    private void Start()
    {
        // Show can call Start before Unity does, and this flag keeps the setup to a single pass.
        if(wasStarted) return;
        wasStarted = true;
        
        RalreVoManager.SetStatePanels(basePanels, false, true);
        RalreVoManager.SetStatePanel(stopButtonPanel, false, true);

        //slots initialize
        for(int index = 0; index != slotIcons.Length; index++)
        {
            var slot = new Slot();
            slot.icon = slotIcons[index];
            slot.control = slotPlaces[index];
            slot.center = slot.icon.transform.localPosition;
            // Row-major layout: index 7 gives row 2, column 1.
            slot.row = index / slotsSize;
            slot.col = index % slotsSize;
            slots[slot.row, slot.col] = slot;

            slot.control.SetColliderSize(140, 140);
            // slot is declared inside the loop body, so each lambda captures its own cell and each
            // control reports the slot it belongs to.
            slot.control.AddInputDelegate((ref POINTER_INFO p) => OnPlaceInput(ref p, slot));
        }

        //start positions
        string parameters = IgUtils.LoadTextResource(startPositionsFile);
        // Keyed by the count strings built in GenerateStartPositions. Each value is read as a list
        // of layout strings with one character per cell.
        startPositionsTable = MiniJSON.jsonDecode(parameters) as Hashtable;

        //gui events
        stopButton.SetClickedControlAction(OnStopButton);
    }
    
    public void Show()
    {
        // Repeated calls while shown are ignored, so a running board is never regenerated.
        if(isShown) return;
        
        if(!wasStarted) Start();        

        shown = true;

        if(IgBackground.isInstantiated) IgBackground.i.Show(this);
        RalreVoManager.SetStatePanels(basePanels, true, false);

        // Elements must be chosen before the loop below sets icons and move flags from them.
        GenerateStartPositions();
        foreach(Slot slot in slots)
        {
            slot.ResetIconPosition();
            slot.icon.SetupIcon(slot.element.id);
            slot.enabledMove = slot.element.moving;
            slot.isDrag = false;
        }
        
        succcessProbability = 0;
        currentTimer = gameTime;
        addToTimer = 0;
        movingSlots = 0;
        shownFinishButton = false;
        rewardText.Text = string.Empty;
        rewardIcon.SetupEmptyIcon();
        
        UpdateInformation();
    }

    public void Hide()
    {
        if(!isShown) return;
        shown = false;
        // Dropping the coroutine stops Update from stepping it any further.
        rewardCoroutine = null;

        if(IgBackground.isInstantiated) IgBackground.i.Hide(this);
        RalreVoManager.SetStatePanels(basePanels, false, false);
        RalreVoManager.SetStatePanel(stopButtonPanel, false, false);
    }
    
    private void OnStopButton(RalreVoInputHelper button)
    {
        // With no reward counting, the button closes the panel. Otherwise forceFinish makes
        // ProcessReward jump to the final amount, grant it and then hide.
        if(rewardCoroutine == null) Hide();
        else forceFinish = true;
    }

    private void OnPlaceInput(ref POINTER_INFO ptr, Slot slot)
    {
        // Locked slots and an expired timer ignore input, so no move can start after time runs
        // out.
        if(!slot.enabledMove) return;
        if(currentTimer <= 0) return;

        switch(ptr.evt)
        {
            case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
            case POINTER_INFO.INPUT_EVENT.RELEASE:
            case POINTER_INFO.INPUT_EVENT.TAP:
                slot.isDrag = false;
                break;

            case POINTER_INFO.INPUT_EVENT.DRAG:
                // The first drag event only records where the pointer started. Later events
                // measure the offset from that point until a neighbour is chosen.
                if(!slot.isDrag)
                {
                    slot.isDrag = true;
                    slot.startDragPos = ptr.devicePos;
                }
                else
                {
                    Slot moveToSlot = GetMoveSlot(slot, ptr.devicePos - slot.startDragPos);
                    if(moveToSlot == null || !moveToSlot.enabledMove) break;
                    // A merge needs the same element on both cells and that element marked for
                    // alchemy. Any other pair simply swaps.
                    bool alchemyMove = slot.element == moveToSlot.element && slot.element.alchemyEnabled;

                    Slot moveOtherSlot = null;
                    if(alchemyMove)
                    {
                        // For a merge, the slot on the far side of the dragged one slides forward.
                        // If that slot exists but is locked, the move is abandoned.
                        moveOtherSlot = GetOtherElementToMove(slot, moveToSlot);
                        if(moveOtherSlot != null && !moveOtherSlot.enabledMove) break;
                    }

                    slot.DisableMove();                    
                    moveToSlot.DisableMove();

                    // Pulling the dragged icon slightly toward the camera keeps it drawn above the
                    // icon it passes or lands on.
                    const float addToZ = 0.1f;

                    EZAnimation swapAnimation = null;
                    EZAnimation moveOtherAnimation = null;

                    if(!alchemyMove)
                    {
                        // Swap: the target icon slides into the dragged slot's place while the
                        // dragged icon slides out.
                        moveToSlot.ResetIconPosition();

                        swapAnimation = AnimatePosition.Do(
                            moveToSlot.icon.gameObject, 
                            EZAnimation.ANIM_MODE.To, 
                            slot.center, 
                            EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Sine),
                            moveTime
                        );  
                    }
                    else if(moveOtherSlot != null)
                    {
                        // Merge with a slot behind: that slot's icon slides into the place the
                        // dragged icon leaves.
                        moveOtherSlot.DisableMove();
                        moveOtherSlot.ResetIconPosition();

                        moveOtherAnimation = AnimatePosition.Do(
                            moveOtherSlot.icon.gameObject, 
                            EZAnimation.ANIM_MODE.To, 
                            slot.center, 
                            EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Sine),
                            moveTime
                        );  
                    }

                    slot.icon.gameObject.transform.localPosition = 
                        slot.center + new Vector3(0, 0, -addToZ);

                    // Counts moves in flight. Update will not finish the game until every one has
                    // landed.
                    movingSlots++;
                    AnimatePosition.Do(
                        slot.icon.gameObject, 
                        EZAnimation.ANIM_MODE.To, 
                        moveToSlot.center + new Vector3(0, 0, -addToZ), 
                        EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Sine),
                        moveTime,
                        0,
                        null, (x) =>                         
                    {
                        OnFinishMove(
                            slot, 
                            moveToSlot, 
                            alchemyMove, 
                            swapAnimation, 
                            moveOtherSlot, 
                            moveOtherAnimation
                        );
                    });  
                }
                break;
        }
    }
    
    private void OnFinishMove(
        Slot slot, 
        Slot moveToSlot, 
        bool alchemyMode, 
        EZAnimation swapAnimation,
        Slot moveOtherSlot, 
        EZAnimation moveOtherAnimation
    )
    {
        movingSlots--;
        // The companion animations run for the same moveTime. Stopping them keeps them from
        // writing positions after the resets below.
        if(swapAnimation != null) swapAnimation.Stop();
        if(moveOtherAnimation != null) moveOtherAnimation.Stop();

        if(alchemyMode)
        {
            // The success chance is capped at 100, so 90 plus a bonus of 25 gives 100.
            succcessProbability = Mathf.Min(
                succcessProbability + moveToSlot.element.successProbability, 100);
            // Bonus time is not added at once. GameProcess feeds it into the timer gradually.
            addToTimer += moveToSlot.element.timeBonus;

            //replace element of the target slot
            moveToSlot.element = IgDatabase.i.FindMiniGameElement(
                moveToSlot.element.GetAlchemyResult()
            );
            // The target becomes the alchemy result of the merged pair. The dragged icon lying on
            // top is reset later.
            moveToSlot.icon.SetupIcon(moveToSlot.element.id);

            //replace element of the slot from where moving
            Slot replaceToSlot = slot;
            // The slot behind hands its element forward. The icons are swapped because that slot's
            // icon now sits at slot's center and slot's old icon sits on the target; the latter is
            // then sent back to moveOtherSlot's cell to show a fresh element.
            if(moveOtherSlot != null)
            {
                replaceToSlot = moveOtherSlot;
                slot.element = moveOtherSlot.element;

                IgUtils.Swap(ref slot.icon, ref moveOtherSlot.icon);
                moveOtherSlot.ResetIconPosition();
                moveOtherSlot.enabledMove = true;
            }

            // The cell emptied by the merge gets a fresh random element: the slot behind, or the
            // dragged slot itself when it lies at the grid edge.
            replaceToSlot.element = CreateNewElement();
            replaceToSlot.icon.SetupIcon(replaceToSlot.element.id);
            replaceToSlot.enabledMove = replaceToSlot.element.moving;

            if(effects != null && effects.Length > 0 && effects[0] != null)
            {
                Vector3 createLocation = moveToSlot.control.transform.position + 
                    new Vector3(0, 0, -0.2f);
                GameObject fx = Instantiate(effects[0], createLocation, Quaternion.identity) 
                    as GameObject;
                if(fx != null) fx.name = "fx";
            }
        }
        else
        {
            // Both icons have physically traded places, so swapping the references keeps each slot
            // owning the icon at its own center.
            IgUtils.Swap(ref slot.element, ref moveToSlot.element);
            IgUtils.Swap(ref slot.icon, ref moveToSlot.icon);
        }

        // Move flags come back from the elements now in each cell, so a non-moving element stays
        // locked.
        slot.enabledMove = slot.element.moving;
        moveToSlot.enabledMove = moveToSlot.element.moving;

        slot.ResetIconPosition();
        moveToSlot.ResetIconPosition();
    }

    /// <summary>
    /// Creates a new random element.
    /// </summary>
    private IgDatabase.MiniGameElement CreateNewElement()
    {
        int randIndex = IgMath.RandomItem(IgDatabase.i.miniGameElements, 
            i => i.playProbability);
        return IgDatabase.i.miniGameElements[randIndex];
    }

    /// <summary>
    /// Gets other element to move in alchemyMode.
    /// </summary>
    private Slot GetOtherElementToMove(Slot slot, Slot moveToSlot)
    {
        // Mirrors the target across the dragged slot. Dragging row 1, column 1 onto row 1, column
        // 2 gives dCol -1 and returns row 1, column 0; from an edge cell the mirror falls off the
        // grid and null comes back.
        int dCol = slot.col - moveToSlot.col;
        int dRow = slot.row - moveToSlot.row;

        int col = slot.col + dCol;
        int row = slot.row + dRow;

        if(col >= 0 && col < slotsSize && row >= 0 && row < slotsSize)
            return slots[row, col];
        return null;
    }

    /// <summary>
    /// Gets a slot by offset from click position.
    /// </summary>
    private Slot GetMoveSlot(Slot slot, Vector3 offset)
    {
        float absX = Mathf.Abs(offset.x);
        float absY = Mathf.Abs(offset.y);
        // Drags shorter than 20 pointer units on both axes pick nothing, so a later drag event
        // tries again with a longer offset.
        if(Mathf.Max(absX, absY) < 20) return null;

        // The longer axis decides the direction. Equal lengths count as vertical.
        if(absX > absY)
        {
            if(offset.x < 0 && slot.col > 0) return slots[slot.row, slot.col-1];
            else if(offset.x > 0 && slot.col < slotsSize - 1) 
                return slots[slot.row, slot.col+1];
        }
        else
        {
            // Positive y moves up a row (lower row index), so an offset of (5, -30) picks the slot
            // below. A drag off the grid edge returns null.
            if(offset.y > 0 && slot.row > 0) return slots[slot.row-1, slot.col];
            else if(offset.y < 0 && slot.row < slotsSize - 1)
                return slots[slot.row+1, slot.col];
        }

        return null;
    }

    /// <summary>
    /// Count of an element at the start of the game.
    /// </summary>
    private struct StartPosition
    {
        public int count;
        public IgDatabase.MiniGameElement element;
    }

    /// <summary>
    /// Generates the start positions.
    /// </summary>
    private void GenerateStartPositions()
    {
        IgDatabase.MiniGameElement[] elements = IgUtils.ArrayClone(
            IgDatabase.i.miniGameElements);

        //sorting by the startProbability
        System.Array.Sort(elements, (a, b) => b.startProbability - a.startProbability);

        // Each element's share of the 9 cells is its startProbability over the probability still
        // unassigned, applied to the cells still free.
        int countRemains = slotsSize * slotsSize;
        int probabilityRemains = 0;
        foreach(var element in elements) probabilityRemains += element.startProbability;

        //generation, if the count of some elements more than 1/3 of the grid
        StartPosition[] array = new StartPosition[0];
        foreach(var element in elements)
        {
            // Example with probabilities 50, 30 and 20: n = 450 gives 4 with 50 left over, rounded
            // up half the time and capped to 3. The next element then has 6 cells and 50
            // probability left: 180 gives 3, capped at 3. The last gets 60 / 20 = 3.
            int n = element.startProbability * countRemains;
            var startInfo = new StartPosition{ element = element };

            startInfo.count = n / probabilityRemains;
            n -= startInfo.count * probabilityRemains;
            // The remainder rounds the count up with chance remainder / probabilityRemains, so the
            // expected count matches the exact share.
            if(n > 0 && n > UnityEngine.Random.Range(0, probabilityRemains)) 
                startInfo.count++;

            // No element may take more than 3 cells.
            IgMath.UpdateMin(ref startInfo.count, maxEqualElementsCount);
            if(startInfo.count > 0) IgUtils.ArrayAppend(ref array, startInfo);

            countRemains -= startInfo.count;
            if(countRemains == 0) break;

            probabilityRemains -= element.startProbability;
        }

        //sorting by counts
        System.Array.Sort(array, (a, b) => b.count - a.count);
        // The key lists the counts above 1 in descending order, matching a key of the start
        // positions table.
        string key = string.Empty;
        int startIndex = 0;
        for(int index = 0; index < array.Length; index++)
        {
            int count = array[index].count;
            // Runs of equal counts are shuffled so that equally common elements trade template
            // letters between games.
            if(count != array[startIndex].count)
            {
                if(index - startIndex > 1) IgUtils.ArrayShuffle(array, startIndex, index);
                if(count == 0) break;

                startIndex = index;
            }
            // Counts of 1 are left out of the key, so counts 3, 2, 1, 1, 1, 1 give "32".
            if(count <= 1) continue;
            key += count.ToString();
        }

        //set up table
        ArrayList values = startPositionsTable[key] as ArrayList;
        // One template is picked at random among those stored for the key. It is read row by row,
        // one character per cell.
        string generatedValues = values[UnityEngine.Random.Range(0, values.Count)] as string;

        int generatedIndex = 0;
        for(int row = 0; row < slotsSize; row++)
        {
            for(int col = 0; col < slotsSize; col++)
            {
                Slot slot = slots[row, col];
                char valueId = generatedValues[generatedIndex];

                // '_' takes the next element from startIndex, which after the loop is the first
                // entry of the last run of equal counts.
                if(valueId == '_')
                {
                    slot.element = array[startIndex].element;
                    startIndex++;
                }
                else
                {
                    // Letters index the sorted array: 'A' is array[0] and 'B' is array[1].
                    int id = valueId - 'A';
                    array[id].count--;
                    slot.element = array[id].element;
                }

                generatedIndex++;
            }
        }
    }

    private void Update()
    {
        if(!isShown) return;
        
        // GameFinish runs once, only after time is out and every move animation has landed.
        if(currentTimer > 0) GameProcess();
        else if(!shownFinishButton && movingSlots == 0) GameFinish();

        //end of the reward process
        if(rewardCoroutine != null && !rewardCoroutine.Process())
        {
            // Process returning false marks the end of the reward coroutine.
            rewardCoroutine = null;
        }
    }

    /// <summary>
    /// Normal process of an active game.
    /// </summary>
    private void GameProcess()
    {
        float delta = Time.deltaTime;
        currentTimer -= delta;

        // Banked time flows in at up to three times the frame time. With delta 0.02 and 5 seconds
        // banked, the timer gains 0.06 and loses 0.02 each frame, so the bank drains in about 83
        // frames.
        float addTime = Mathf.Min(addToTimer, delta * addTimeSpeedFactor);
        addToTimer -= addTime;
        currentTimer += addTime;

        // Clamping at zero lets Update switch to the finish branch on the next frame.
        if(currentTimer < 0) currentTimer = 0;
        UpdateInformation();
    }

    /// <summary>
    /// Finish process of the game.
    /// </summary>
    private void GameFinish()
    {
        foreach(Slot slot in slots)
        {
            slot.ResetIconPosition();
            // Icons are emptied, so the finished board shows nothing until the next Show.
            slot.icon.SetupEmptyIcon();
        }

        RalreVoManager.SetStatePanel(stopButtonPanel, true, false);
        // Set before UpdateInformation so the live reward text is blanked.
        shownFinishButton = true;
        UpdateInformation();
        
        // Reset before the new reward run so a stop press from an earlier game cannot carry over.
        forceFinish = false;
        string itemId;
        int money = CalculateReward(out itemId);
        // A coroutine starts only when there is something to grant. Otherwise the stop button
        // simply hides.
        if(money > 0 || !string.IsNullOrEmpty(itemId))
            rewardCoroutine = new IgCoroutine(ProcessReward(money, itemId));
    }
    
    /// <summary>
    /// Processes the reward.
    /// </summary>
    private IEnumerator ProcessReward(int money, string itemId)
    {
        if(money > 0)
        {
            // Real time is used, so the count-up lasts 2 seconds whatever Time.timeScale is.
            float startTime = Time.realtimeSinceStartup;
            const float calcTime = 2.0f;
            while(true)
            {
                float t = (Time.realtimeSinceStartup - startTime) / calcTime;
                if(t >= 1 || forceFinish) break;

                // Shown values are rounded down to tens: halfway through a reward of 1234,
                // RoundToInt gives 617 and the text reads 610.
                int val = Mathf.RoundToInt(t * money) / 10 * 10;
                rewardText.Text = val.ToString();
                yield return null;
            }

            rewardText.Text = money.ToString();
        }

        //set up the reward
        IgPlayerProfile.i.AddMoneyMain(money);
        // The money is granted whether or not the count-up was skipped. An item is shown and
        // granted only when one was rolled.
        if(!string.IsNullOrEmpty(itemId))
        {
            rewardIcon.SetupIcon(itemId);
            IgPlayerProfile.i.AddShopItem(itemId);
        }

        // A forced finish came from the stop button, so the panel closes once the reward is
        // granted.
        if(forceFinish) Hide();
    }

    /// <summary>
    /// Current reward of the game process.
    /// </summary>
    private int CurrentReward()
    {
        // Live preview of the money on the board. It ignores the success roll that CalculateReward
        // applies.
        int res = 0;
        foreach(Slot slot in slots) res += slot.element.reward;
        return res;
    }

    /// <summary>
    /// Gathers, per item id, the summed rewardItemProbability of every slot offering that item.
    /// </summary>
    private class RewardItem
    {
        public int probability;
        public string id;
    }

    /// <summary>
    /// Calculates the reward for the finish of the game.
    /// </summary>
    private int CalculateReward(out string itemId)
    {
        itemId = null;

        int money = 0;
        // Rolls 0 to 99 against the success chance. At 0 nothing is ever paid; at 100 the roll
        // always passes.
        if(UnityEngine.Random.Range(0, 100) >= succcessProbability)
            return money;

        RewardItem[] items = new RewardItem[0];
        int itemsProbability = 0;

        foreach(Slot slot in slots)
        {
            // The money is the sum of rewards over all nine cells.
            money += slot.element.reward;
            if(!string.IsNullOrEmpty(slot.element.rewardItem))
            {
                // Slots offering the same item merge into one entry, so their chances add up.
                RewardItem item = Array.Find(items, 
                    x => x.id == slot.element.rewardItem);
                if(item == null)
                {
                    item = new RewardItem{ id = slot.element.rewardItem };
                    IgUtils.ArrayAppend(ref items, item);
                }

                item.probability += slot.element.rewardItemProbability;
                itemsProbability += slot.element.rewardItemProbability;
            }
        }

        // A second roll decides whether any item drops. With item X on two slots at 20 each and Y
        // on one at 10, an item drops half the time and X is picked from the weights 40 and 10.
        if(UnityEngine.Random.Range(0, 100) < itemsProbability)
        {
            int n = IgMath.RandomItem(items, x => x.probability);
            itemId = items[n].id;
        }

        return money;
    }

    /// <summary>
    /// Updates the information.
    /// </summary>
    private void UpdateInformation()
    {
        // Rounded up, so 19.2 seconds reads "00 : 20" and the display reaches zero only when the
        // time is out.
        int seconds = Mathf.CeilToInt(currentTimer);
        int minutes = seconds / 60;
        seconds -= minutes*60;

        timerText.Text = string.Format("{0:D2} : {1:D2}", minutes, seconds);
        successProbabilityText.Text = string.Format("{0} %", succcessProbability);
        // The bar fills as time runs out. Bonus time above 20 seconds is clamped and keeps it
        // empty.
        timerProgress.Value = 1 - Mathf.Min(currentTimer / gameTime, 1);

        // Hidden after the finish and whenever the board is worth nothing.
        int money = shownFinishButton ? 0 : CurrentReward();
        gameRewardText.Text = money > 0 ? money.ToString() : string.Empty;
    }
}
