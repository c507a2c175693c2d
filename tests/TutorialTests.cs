using System;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// The tutorial as the running game joins it: a new player presses Play on the main menu (host/Scenes.cs up to the
/// main menu), the first mission of the tutorial pack, tutor_2, loads its scene (GameScenes.BuildTutorial) and its
/// script MEX_Tutorial_2 runs its steps: dialog phrases that wait for a tap, and the asked actions, for which the
/// script lifts IgTutorialHacks' blocks one at a time, and the free fights, to the victory that the profile records.
/// Every action of the player is a tap: the units, cells and walks on the field (the pointer), the skills on the action
/// bar, and the comic, the loading screen, the dialog, the end-turn button, the ally's button, the unit info's back,
/// the item of the items panel and the end screen.
/// </summary>
public class TutorialTests : GameDriver
{
    static IgDialogUI dialog { get { return IgCombatUI.i.Dialog; } }

    /// <summary>Frames run and the player taps each phrase of the dialog window away as it comes (on the window's
    /// screen-wide control), until done.</summary>
    static void PlayUntil(Func<bool> done, int maxFrames = 3000)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
        {
            if (dialog.back.activeSelf && !UIManager.instance.blockInput)
                Tap(dialog.back.GetComponent<ControlBase>());
            EngineLoop.Frame();
        }
        Assert.True(done(), "not reached within " + maxFrames + " frames");
    }

    new static IgUnit Unit(string statId)
    {
        return Array.Find(IgUnit.units, u => u.statId == statId);
    }

    static IgUnit rose { get { return Unit("CHA_Scout_1"); } }
    static IgUnit sunny { get { return Unit("CHA_Machinegun_1"); } }

    /// <summary>The enemy that the first fight put on a cell.</summary>
    static IgUnit EnemyAt(IgCoord cell)
    {
        return Array.Find(IgUnit.units, u => u.side == IgUnit.Side.Team2 && u.coord == cell);
    }

    /// <summary>The game starts for a new player (a fresh profile), who taps Play on the main screen, taps through
    /// the intro comic that Play opens, then taps to continue on the loading screen of the mission it loads.
    /// Returns whether the comic was shown.</summary>
    bool PressPlayAsNewPlayer()
    {
        StartGame();
        Tap(Menu.demoLogic.playbtn);
        IgLoadingUI loading = IgSingletonMonoBehaviour<IgLoadingUI>.i;
        bool comics = false;
        // The comic times its pictures by the real clock (unscaled), so its wait is bounded in seconds, not frames.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Func<bool> loaded = () => Application.loadedLevelName == GameScenes.TutorialScene && loading.tapToContinue.gameObject.activeSelf;
        while (!loaded() && clock.Elapsed.TotalSeconds < 20)
        {
            // The comic's pictures are tapped on (its screen-wide control) as they come.
            ControlBase skip = IgSingletonMonoBehaviour<IgComics>.isInstantiated ? IgSingletonMonoBehaviour<IgComics>.i.GetComponentInChildren<ControlBase>() : null;
            if (skip != null && skip.gameObject.activeInHierarchy)
            {
                comics = true;
                Tap(skip);
            }
            EngineLoop.Frame();
        }
        Assert.True(loaded(), "the tutorial's scene did not load");
        Tap((IUIObject)loading.tapToContinue.GetComponentInChildren<UIButton>());
        return comics;
    }

    /// <summary>The player taps the unit, then double taps the cell: the unit walks there.</summary>
    new static void Walk(IgUnit unit, IgCoord cell)
    {
        TapCell(unit.coord);
        TapCell(cell, 2);
        Assert.False(unit.isIdle);
    }

    /// <summary>The player taps the action bar's button that holds the skill, once the battle takes actions.</summary>
    static void UseSkill(IgSkill skill)
    {
        RunUntil(() => !IgUnitActionsUI.IsActionsBlocked());
        IgUnitActionsUI bar = IgCombatUI.i.UnitActions;
        IgUnitActionButton button = null;
        for (int i = 0; i < bar.rightSkillButtons.Length; i++)
        {
            if (bar.GetRightButtonSkill(i) == skill)
                button = bar.rightSkillButtons[i];
            if (i < bar.leftSkillButtons.Length && bar.GetLeftButtonSkill(i) == skill)
                button = bar.leftSkillButtons[i];
        }
        Tap((IUIObject)button.GetComponent<UIButton>());
    }

    static bool Blocked(IgSkill skill, IgUnit target)
    {
        return (combat.CanUseSkill(skill, target, IgCoord.invalid) & IgCombat.CantUseSkill.Blocked) != 0;
    }

    /// <summary>The end-turn button and its confirmation are tapped.</summary>
    static void EndTurn()
    {
        IgNextTurnButton next = IgCombatUI.i.NextTurnButton;
        Tap(next.button.Control);
        Tap(next.confirmationButton.Control);
    }

    /// <summary>The player selects the ally and has it fire its weapon at each enemy in its reach, one shot at a time,
    /// while its points last.</summary>
    static void FireAtWill(IgUnit ally)
    {
        if (!ally.alive)
            return;
        TapCell(ally.coord);
        IgUnit foe;
        while ((foe = Array.Find(IgUnit.FindAliveUnits(IgUnit.Side.Team2), e => combat.CanUseSkill(ally.parms.primary, e, IgCoord.invalid) == 0)) != null)
        {
            TapCell(foe.coord);
            Assert.Same(foe, combat.targetEnemy);
            int ap = ally.ap;
            UseSkill(ally.parms.primary);
            Assert.True(ally.ap < ap);
            PlayUntil(() => game.IsIdle(false, false) && !dialog.back.activeSelf);
        }
    }

    static void AssertEverythingBlocked()
    {
        Assert.True(IgTutorialHacks.blockInput && IgTutorialHacks.blockUnitSelect && IgTutorialHacks.blockUnitMove && IgTutorialHacks.blockCellSelect);
        Assert.True(IgTutorialHacks.blockUnitAttack && IgTutorialHacks.blockUnitSkillA && IgTutorialHacks.blockUnitSkillB && IgTutorialHacks.blockNextTurn);
    }

    [Fact]
    public void PlayForANewPlayerStartsTheTutorialWhoseStepsHoldTheBlocksUntilThePlayerDoesWhatTheyAsk()
    {
        // Play opens the intro comic, and after it loads the tutorial pack's first mission (tutor_2), not the
        // missions screen, with the mission's own team.
        Assert.True(PressPlayAsNewPlayer());
        IgDatabase.Mission first = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR).missions[0];
        Assert.Equal("tutor_2", first.ident);
        Assert.Same(first, game.missionParams.mission);
        Assert.Equal(first.teamList, IgSingletonClassic<IgPlayerProfile>.i.team);

        // The script's first phrase: Sunny speaks, the battle runs, and everything the player could do is blocked.
        RunUntil(() => dialog.back.activeSelf);
        Assert.Equal(IgGameState.COMBAT, game.gameState);
        Assert.Equal(Text(IgLocTag.DLG_TUTORIAL2_0), dialog.phraseText.Text);
        Assert.Equal(Text(IgUnit.GetNameTag("CHA_Machinegun_1")), dialog.nameText.Text);
        AssertEverythingBlocked();
        Assert.True(IgTutorialHacks.blockCellsInfo && IgTutorialHacks.blockShop && IgTutorialHacks.hideButtonUnitSkillB);
        // The phrase waits for the tap; nothing comes in meanwhile.
        for (int i = 0; i < 90; i++)
            EngineLoop.Frame();
        Assert.Equal(Text(IgLocTag.DLG_TUTORIAL2_0), dialog.phraseText.Text);
        Assert.Equal(new[] { rose, sunny }, combat.playerTeam);
        Assert.Empty(IgUnit.FindAliveUnits(IgUnit.Side.Team2));

        // Tapped on, the script goes on: the door opens, the four enemies walk in, the phrases come and are tapped
        // away, until the first asked action: walk Rose to the marked cell. Only that walk is lifted.
        PlayUntil(() => IgTutorialHacks.selectableCell != null);
        for (int i = 0; i < GameScenes.TutorialFirstEnemyCells.Length; i++)
            Assert.NotNull(EnemyAt(GameScenes.TutorialFirstEnemyCells[i]));
        Assert.Same(rose, combat.activeAlly);
        Assert.Equal(GameScenes.TutorialWaypoint1A, IgTutorialHacks.selectableCell);
        Assert.False(IgTutorialHacks.blockInput || IgTutorialHacks.blockUnitMove || IgTutorialHacks.blockCellSelect);
        Assert.True(IgTutorialHacks.blockUnitAttack && IgTutorialHacks.blockUnitSkillA && IgTutorialHacks.blockNextTurn);

        // A tap on Sunny doesn't select her; Rose walks there by a double tap: the walk is blocked again, and the next
        // ask is to pick the cell of the shotgun (waypoint_1_b) as the target of her skill.
        TapCell(sunny.coord);
        Assert.Same(rose, combat.activeAlly);
        TapCell(GameScenes.TutorialWaypoint1A, 2);
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1B);
        Assert.Equal(GameScenes.TutorialWaypoint1A, rose.coord);
        Assert.True(IgTutorialHacks.blockUnitMove && IgTutorialHacks.blockUnitSkillA);
        Assert.False(IgTutorialHacks.blockCellSelect);

        // The cell picked, only her skill is lifted: the step waits for it to strip the shotguns' armor.
        TapCell(GameScenes.TutorialWaypoint1B);
        PlayUntil(() => !IgTutorialHacks.blockUnitSkillA);
        Assert.True(IgTutorialHacks.blockInput && IgTutorialHacks.blockUnitMove && IgTutorialHacks.blockUnitAttack && IgTutorialHacks.blockNextTurn);
        Assert.Same(rose, combat.activeAlly);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WhatTheTutorialBlocksIsRefusedUntilItLiftsTheBlockAndPlayedToItsEndTheTutorialIsComplete()
    {
        PressPlayAsNewPlayer();
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1A);
        IgUnit shotgun = EnemyAt(GameScenes.TutorialWaypoint1B);
        int ap = rose.ap;
        int health = shotgun.health;

        // While the tutorial asks for the walk, Rose's skills are refused as blocked and cost nothing.
        Assert.True(Blocked(rose.parms.primary, shotgun));
        UseSkill(rose.parms.secondaryA);
        Assert.Equal(ap, rose.ap);
        Assert.Equal(health, shotgun.health);
        // Nor does the end-turn button end the turn that the tutorial holds.
        IgNextTurnButton next = IgCombatUI.i.NextTurnButton;
        Tap(next.button.Control);
        Tap(next.confirmationButton.Control);
        for (int i = 0; i < 30; i++)
            EngineLoop.Frame();
        Assert.Equal(IgUnit.Side.Team1, combat.side);
        Assert.True(IgSingletonMonoBehaviour<IgInput>.i.IsEnabled);

        // Nor is a walk that the player taps (a double tap on the field) anywhere but the marked cell; to the
        // marked cell Rose walks.
        TapCell(new IgCoord(1, 3), 2);
        RunSeconds(1f);
        Assert.Equal(GameScenes.TutorialRoseCell, rose.coord);
        Assert.Equal(ap, rose.ap);
        TapCell(GameScenes.TutorialWaypoint1A, 2);
        Assert.False(rose.isIdle);

        // Rose's skill at the cell: its line takes the four enemies of the first fight, strips the armor of the
        // two shotguns (which keeps their health whole) and hurts the two assaults.
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1B);
        TapCell(GameScenes.TutorialWaypoint1B);
        PlayUntil(() => !IgTutorialHacks.blockUnitSkillA);
        IgUnit[] shotguns = { shotgun, EnemyAt(GameScenes.TutorialFirstEnemyCells[3]) };
        IgUnit[] assaults = { EnemyAt(GameScenes.TutorialFirstEnemyCells[0]), EnemyAt(GameScenes.TutorialFirstEnemyCells[1]) };
        Assert.All(shotguns, u => Assert.Equal(1, u.actualArmor));
        UseSkill(rose.parms.secondaryA);
        RunUntil(() => game.IsIdle(false, false));
        Assert.All(shotguns, u => Assert.Equal((0, u.maxHealth), (u.actualArmor, u.health)));
        Assert.All(assaults, u => Assert.Equal(u.maxHealth - rose.parms.secondaryA.actualTargetDamage, u.health));

        // Sunny is asked to fire her skill at the cell: skill A is lifted and goes through, while her primary
        // weapon stays refused. Its line of fire from her cell kills all four, which ends that step: the next fight
        // comes through the door and the end of the turn is left to the player.
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1C);
        TapCell(GameScenes.TutorialWaypoint1C, 2);
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1B);
        TapCell(GameScenes.TutorialWaypoint1B);
        PlayUntil(() => !IgTutorialHacks.blockUnitSkillA);
        Assert.True(Blocked(sunny.parms.primary, shotgun));
        Assert.False(Blocked(sunny.parms.secondaryA, shotgun));
        ap = sunny.ap;
        UseSkill(sunny.parms.secondaryA);
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(ap - sunny.parms.secondaryA.actualUseCost, sunny.ap);
        Assert.All(GameScenes.TutorialFirstEnemyCells, c => Assert.True(EnemyAt(c).dead));
        PlayUntil(() => !IgTutorialHacks.blockNextTurn);
        Assert.Equal(4, IgUnit.FindAliveUnits(IgUnit.Side.Team2).Length);

        // After the enemies' turn Rose is asked for her second skill B: the smoke on her cell hides it.
        EndTurn();
        PlayUntil(() => combat.activeAlly == rose && !IgTutorialHacks.blockUnitSkillB);
        int node = game.visibility.FindNodeIndexAt(rose.coord);
        Assert.False(game.visibility.IsNodeLocked(node));
        UseSkill(rose.parms.secondaryB);
        RunUntil(() => game.IsIdle(false, false));
        Assert.True(game.visibility.IsNodeLocked(node));
        // Then Sunny for hers, the gunlayer, which spends all her action points.
        PlayUntil(() => combat.activeAlly == sunny && !IgTutorialHacks.blockUnitSkillB);
        UseSkill(sunny.parms.secondaryB);
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(0, sunny.ap);
        Assert.True(sunny.IsGunlayer());

        // The turn ended, the four come closer, the smoke is lifted and the fight is free, the enemies' AI on, until
        // none of them is left; then the end of the turn is asked for.
        PlayUntil(() => !IgTutorialHacks.blockNextTurn);
        EndTurn();
        PlayUntil(() => combat.side == IgUnit.Side.Team1 && !IgTutorialHacks.blockUnitAttack);
        Assert.False(game.visibility.IsNodeLocked(node));
        Assert.True(IgSingletonMonoBehaviour<IgAi>.i.enableAi);
        for (int turn = 0; IgUnit.FindAliveUnits(IgUnit.Side.Team2).Length > 0; turn++)
        {
            Assert.True(turn < 6, "the fight goes on");
            if (turn > 0)
                EndTurn();
            PlayUntil(() => combat.side == IgUnit.Side.Team1 && game.IsIdle(false, false) && !dialog.back.activeSelf);
            FireAtWill(rose);
            FireAtWill(sunny);
        }
        PlayUntil(() => !IgSingletonMonoBehaviour<IgAi>.i.enableAi && !IgTutorialHacks.blockNextTurn);
        // The kills were commented in the tooltip over the ally that made them.
        Assert.Equal(Text(new IgLocalizationTag("TLP_ALLY_KILL")), IgSingletonMonoBehaviour<IgTooltipManager>.i.GetComponentInChildren<IgTooltip>(true).text.Text);
        EndTurn();

        // The third fight comes from the far side, the squad takes its places, and Sunny is asked to open her
        // info (a double tap on the ally's button), where the money comes in and the shop is shown.
        PlayUntil(() => !IgTutorialHacks.blockAllyUnitDoubleTapButton && IgTutorialHacks.blockUnitMove);
        Assert.Same(sunny, combat.activeAlly);
        int money = Profile.money;
        IUIObject ally = IgCombatUI.i.UnitActions.allyButton.GetComponent<UIButton>();
        Tap(ally);
        Tap(ally);
        Assert.True(IgCombatUI.i.IsUnitInfoOpen());
        PlayUntil(() => IgTutorialHacks.blockShop && !dialog.back.activeSelf && !UIManager.instance.blockInput, 6000);
        Assert.Equal(money + 52000, Profile.money);
        Tap(IgSingletonMonoBehaviour<IgUnitInfoScene>.i.backButton);

        // Back on the field, the stimulator (the script's item for Sunny) is asked for and used from the items panel.
        PlayUntil(() => !IgCombatUI.i.IsUnitInfoOpen() && !IgTutorialHacks.blockUnitItem);
        RunUntil(() => !IgSingletonMonoBehaviour<RalreVoManager>.i.IsScrollingList());
        IgItemGamePlay panel = IgCombatUI.i.ItemsPanel;
        IUIObject item = panel.elements.Find(e => e.Id == "i_stimulator").button.Control;
        item.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.PRESS, pressObject = item, targetObj = item });
        Thread.Sleep((int)(panel.timeToHoldButtonBeforeAction * 1000) + 50);
        item.OnInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.RELEASE, pressObject = item, targetObj = item });
        RunUntil(() => game.IsIdle(false, false));
        Assert.True(combat.CheckSkillEffect(sunny, "i_stimulator"));
        Assert.Equal(0, Profile.GetShopItemCount("i_stimulator"));

        // Last, the squad is asked to reach the row of the two marks; there the mission is won.
        PlayUntil(() => !IgTutorialHacks.blockUnitMove);
        Walk(rose, GameScenes.TutorialWaypoint3F);
        RunUntil(() => game.IsIdle(false, false));
        Walk(sunny, GameScenes.TutorialWaypoint3G);
        PlayUntil(() => game.gameState == IgGameState.VICTORY);

        // The end screen shows the victory; its back returns to the main menu, and the profile has the first
        // tutorial (tutor_2) complete.
        IgMissionEndMenu end = IgCombatUI.i.missionEndMenu;
        RunUntil(() => !string.IsNullOrEmpty(end.mission_name.Text), 900);
        Assert.Equal(Text(new IgLocalizationTag("GUI_ME_VICTORY")), end.title.Text);
        BackUntilLeft(end);
        Assert.True(Profile.IsMissionComplete("tutor_2"));
        Assert.True(Profile.IsFirstTutorialComplete());
        Assert.Empty(exceptions);
    }
}
