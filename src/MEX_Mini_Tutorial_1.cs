/*
 * Runs a short tutorial with two allies, teddy and kaktus, and one enemy. Four stages play in
 * order, and the public skip counter decides which of them take their shortcut branch. Stage 1
 * scripts a knife kill and shows attack-cell arrows. Stage 3 teaches unit selection and medkit
 * use, but only when a heal tutorial applies. Stage 4 hands control to the AI and the player.
 * Death events end the mission: victory if both allies survive the last enemy's death, defeat
 * otherwise, and defeat is also checked at each turn start.
 */
using UnityEngine;


using System.Collections;

using System.Collections.Generic;
using System.Linq;


[SaveGameCoroutineSerialize]
public class MEX_Mini_Tutorial_1 : IgTutorialScript
{
    /// <summary>
    /// Each stage consumes one count through skip-- &gt; 0. For example, skip = 2 makes stages 1
    /// and 2 take their skip branch and stages 3 and 4 run normally.
    /// </summary>
    public int skip;

    [DoNotSerialize]
    public IgSpawn spawnTeddy;

    [Serialize]
    IgUnit teddy;

    [DoNotSerialize]
    public IgSpawn spawnKaktus;

    [Serialize]
    IgUnit kaktus;

    [DoNotSerialize]
    public IgSpawn spawnEnemy1;

    [Serialize]
    IgUnit enemy1;

    [DoNotSerialize]
    public Transform point1;

    [DoNotSerialize]
    public Transform point2;

    [DoNotSerialize]
    public GameObject contourArrowPrefab;

    [DoNotSerialize]
    GameObject[] attackArrowObjects;

    [DoNotSerialize]
    static readonly string medkitItem = "i_medikit_1";

    /// <summary>
    /// Saved so that Stage3 still knows after a load whether the heal lesson applies.
    /// </summary>
    [Serialize]
    bool healTutorial = false;

    [Serialize]
    IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

    public override IEnumerator OnMissionInit()
    {
        MiniTutorialInit();

        teddy = SpawnTeamUnit(spawnTeddy);
        // The heal lesson applies only when a mission is set and it is not yet complete. The next
        // check also turns it off when the player owns no medkit.
        healTutorial = IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission != null && !IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete(IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission.ident);
        if (IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(medkitItem) == 0)
        {
            healTutorial = false;
        }
        kaktus = SpawnTeamUnit(spawnKaktus);
        if (healTutorial) //lowering hp for health tutorial
        {
            // Kaktus starts at a fifth of max health so the medkit has visible effect, for example
            // 100 max becomes 20.
            kaktus.SetupHealth(kaktus.maxHealth / 5);
        }
        enemy1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawnEnemy1);

        // The method has no yield, so it runs at once and returns null instead of an enumerator.
        return null;
    }
    public override IEnumerator OnMissionStart()
    {
        yield return MiniTutorialMissionStart();
        yield return IgGuideDialog.ShowItemsPanelImpl();
        IgSingletonMonoBehaviour<IgGame>.i.SelectAlly(teddy, true);
        // Stages 1 and 2 share one HUD cutscene, while stages 3 and 4 run outside it so the player
        // can act.
        using (new Cutscene(CutsceneMode.WithHUD))
        {
            yield return Stage1(skip-- > 0);
            yield return Stage2(skip-- > 0);
        }
        yield return Stage3(skip-- > 0);
        yield return Stage4(skip-- > 0);
    }

    IEnumerator Stage1(bool _skip)
    {
        IgTutorialHacks.SetAll();
        // Saving is blocked while stage 1 runs.
        IgTutorialHacks.blockMissionSave = true;

        #region Skip
        if (_skip)
        {
            // Skipping still removes the enemy, so the later last-enemy check can fire.
            enemy1.Kill(IgUnit.DieReason.Skip, false);
        }
        #endregion

        #region body
        else
        {
            IgTutorialHacks.blockCloseAttackInfo = true;
            yield return Camera(new IgCameraTask[] {
                new IgCameraLookAt(enemy1, 1f)
            });

            IgSingletonMonoBehaviour<IgCombatUI>.i.SelectEnemy(enemy1, false);
            var pref = TutorialPrefab("Tutorial_08_1", IgTutorialScript.IntantiatedPrefab.Parent.RightUI, string.Empty, new Vector3(260, 225, 5), 220f);
            yield return TutorialDialog(teddyDlg, IgLocTag.GUI_TUTORIAL_TEXT_KNIFE);
            DestroyTutorialPrefab(pref);
            IgSingletonMonoBehaviour<IgGame>.i.SelectAlly(teddy, false);
            Camera(new IgCameraTask[] { new IgCameraLookAt(teddy, true) });
            // The start cell is captured before moving so teddy can walk back to it after the
            // kill.
            var startCell = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexAt(teddy.position);
            int destination = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexAt(point1.transform.position);
            yield return MoveUnit(teddy, destination, false);
            yield return Wait(1f);
            IgSingletonMonoBehaviour<IgCombat>.i.TryUseSkill(teddy.parms.secondaryA, enemy1);
            // This polls every frame until the enemy's visual state shows it dead, then waits for
            // teddy to finish.
            while (enemy1.visualAlive)
                yield return null;
            yield return WaitUnitBusy(teddy);
            yield return Wait(1f);
            yield return MoveUnit(teddy, startCell, false);
            teddy.FaceTarget(point1.transform.position);
            yield return WaitUnitBusy(teddy);
            IgTutorialHacks.blockCloseAttackInfo = false;
            IgSingletonMonoBehaviour<IgSceneUI>.i.UpdateMesh();

            // The array starts null and only gains entries when the prefab exists and a matching
            // cell is found, hence the null check before cleanup.
            attackArrowObjects = null;
            if (contourArrowPrefab != null)
            {
                IgGrid grid = IgSingletonMonoBehaviour<IgGame>.instance.grid;
                foreach (var cell in IgSingletonMonoBehaviour<IgCombat>.i.CloseAttackCells(teddy.coord))
                {
                    int idx = grid.FindCellIndexById(cell.id);
                    // A -1 index means the cell is not on the grid, so it gets no arrow.
                    if (idx != -1)
                    {
                        // Of the close attack cells, only the neighbours at offset (-1,0) and
                        // (0,-1) from teddy are marked.
                        if ((cell - teddy.coord == new IgCoord(-1, 0)) || (cell - teddy.coord == new IgCoord(0, -1)))
                        {
                            IgUtils.ArrayAppend<GameObject>(ref attackArrowObjects, CreatePrefabArrowObject(grid.CalcCellCenterByIndex(idx), true, contourArrowPrefab));
                        }
                    }
                }
            }

            yield return TutorialDialogWithContinue(cactusDlg, IgLocTag.DLG_TUTORIAL_8_02);
            yield return TutorialDialog(cactusDlg, IgLocTag.DLG_TUTORIAL_9_01);

            if (attackArrowObjects != null)
            {
                foreach (GameObject o in attackArrowObjects)
                {
                    if (o != null) Destroy(o);
                }
            }

            // The field is reset so no destroyed objects stay referenced.
            attackArrowObjects = null; 
        }
        #endregion
    }

    IEnumerator Stage2(bool _skip)
    {
        IgTutorialHacks.SetAll();

        #region Skip
        if (_skip)
        {
        }
        #endregion

        #region body
        else
        {
            yield return RandomSkipableDialog("mex_mini_tutorial_1_dialog1");
        }
        #endregion
    }

    IEnumerator Stage3(bool _skip)
    {
        // When the heal lesson does not apply, the stage does nothing, including its skip branch.
        if (!healTutorial) yield break;
        else
        {
            IgTutorialHacks.SetAll();
            IgTutorialHacks.blockMissionSave = true;

            #region Skip
            if (_skip)
            {
                IgSingletonMonoBehaviour<IgCombatUI>.i.SelectUnit(kaktus);
                IgSkill itemSkill = IgUnitParams.CreateItemSkill(medkitItem, kaktus);
                // Skipping uses a medkit on kaktus directly through an item skill instead of the
                // guided flow.
                IgSingletonMonoBehaviour<IgCombat>.i.TryUseItem(kaktus, itemSkill, medkitItem);
            }
            #endregion

            #region body
            else
            {
                IgTutorialHacks.blockAllyUnitsSwipeButton = false; //temporary enable swipe list
                IgTutorialHacks.selectableUnit = kaktus;

                IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(tutorialDisabler);  //show start buttons

                var pref5 = TutorialPrefab("GuideFinger", IgTutorialScript.IntantiatedPrefab.Parent.LeftUI, "Tutorial_Finger_Tap_single_45", new Vector3(-388f, 305f, 11f), moveFromPosition: new Vector3(0f, 0f, 11f));

                ShowTask(IgLocTag.GUI_TUTORIAL_TASK_CHOOSE);
                // Selection is locked to kaktus with the swipe list enabled, and the stage waits
                // each frame until kaktus is the active ally. The locks are then reversed.
                while (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != kaktus)  //while we have no right unit selected – we wait for him.
                {
                    yield return null;
                }
                IgTutorialHacks.blockAllyUnitsSwipeButton = true;  //disable back swipe list
                IgTutorialHacks.selectableUnit = null; // disable selected lock
                IgTutorialHacks.hideButtonTeamUnits = false; // disable back left panel units 

                DestroyTutorialPrefab(pref5);
                TaskComplete();

                IgTutorialHacks.SetAll();

                //starting to use items here
                yield return Wait(1f);
                // The health before healing is recorded. The loop below waits until visualHealth
                // rises strictly above it.
                var lastHealth = kaktus.visualHealth;
                IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitActions(tutorialDisabler);  //show start buttons
                IgTutorialHacks.blockUnitItem = false;
                var items = IgSingletonMonoBehaviour<IgCombatUI>.i.ItemsPanel;
                {
                    items.StandartShowHide(IgItemGamePlay.PanelState.OPENED, false);
                    items.ScrollToItem(medkitItem);

                    // This is -1 when the panel has no elements or the medkit is not listed, and
                    // then no arrow or item info is shown.
                    int medIndex = (items.elements == null) ? -1 : items.elements.FindIndex(obj => obj.Id == medkitItem);
                    yield return Wait(1f);
                    ShowTask(IgLocTag.GUI_TUTORIAL_TASK_HEAL);

                    if (medIndex >= 0)
                    {
                        items.ShowItemArrow(medkitItem, "Prefabs/Tutorial/GuideFinger", "Tutorial_Finger_Tap_single_45", new Vector3(0f, 0f, -0.5f), 100f);

                        yield return ShowItemInfo(items.elements[medIndex]);
                    }


                    while (kaktus.visualHealth <= lastHealth)
                    {
                        yield return null;
                    }

                    items.HideItemArrow();

                    IgTutorialHacks.SetAll();
                    TaskComplete();
                }

                // The stage does not finish until no attackers remain.
                while (IgSingletonMonoBehaviour<IgGame>.i.HasAttackers())
                {
                    yield return null;
                }
                yield return Wait(1f);

            }
            #endregion
        }
    }

    IEnumerator Stage4(bool _skip)
    {
        IgSingletonMonoBehaviour<IgAi>.i.enableAi = true;
        ShowTask(IgLocTag.GUI_TUTORIAL_TASK_KILL_MAX);
        IgTutorialHacks.ResetAll();
        // Bonus loot blocking is set after ResetAll, so it stays in place for the free-play part.
        IgTutorialHacks.blockBonusLoot = true;
        Camera(new IgCameraTask[] { new IgCameraUserControl() });
        yield break;
    }


    #region Events
    public override void OnGameEvent(IgGameEvent.Death e)
    {
        // Behaviour is switched before the base handler runs. The end check follows both.
        SwitchBehaviourToAttack(e.victim);
        base.OnGameEvent(e);
        if (IsLastEnemyDied(e.victim))
        {
            TaskComplete();
            // Victory requires both allies alive when the last enemy dies; otherwise the same
            // event ends in defeat.
            if (teddy.alive && kaktus.alive)
                Exec(MiniTutorialVictoryFinal("mex_mini_tutorial_1_dialog2", point2.transform));
            else
                DefeatMissionEnd();
        }
    }

    public void OnGameEvent(IgGameEvent.PickupLoot e)
    {
        // Only chest pickups start the loot dialog.
        if (e.loot is IgLootChest)
        {
            Exec(LootDialogs());
        }
    }

    public void OnGameEvent(IgGameEvent.StartTurn e)
    {
        // Every turn start checks for a full wipe, independent of the death-based ending.
        if (IsCompletelyDead())
        {
            DefeatMissionEnd();
        }
    }
    #endregion

    IEnumerator LootDialogs()
    {
        using (new Cutscene(false))
        {
            yield return TutorialDialog(radioDlg, IgLocTag.DLG_TUTORIAL_9_02);
        }
    }

    public override void DefeatMissionEnd()
    {
        Exec(MiniTutorialDefeatFinal());
    }

    public override void VictoryMissionEnd()
    {
        Exec(MiniTutorialVictoryFinal());
    }
}
