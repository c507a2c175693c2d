using System;
using UnityEngine;
using Xunit;

/// <summary>
/// The tutorial as the running game joins it: a new player presses Play on the main menu (host/Scenes.cs up to the
/// main menu), the first mission of the tutorial pack, tutor_2, loads its scene (GameScenes.BuildTutorial) and its
/// script MEX_Tutorial_2 runs its steps: dialog phrases that wait for a tap, and the asked actions, for which the
/// script lifts IgTutorialHacks' blocks one at a time. The walks that a test tries against the blocks are tapped on
/// the field (the pointer); elsewhere the player's walk, cell and skill go through the game's calls that the field's
/// taps make (IgCombatUI.SelectCell, IgCombat.BuildPath/TryFollowPath/TryUseSkill); the comic, the loading screen,
/// the dialog and the end-turn button are tapped.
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
            if (dialog.back.activeSelf)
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
        loading.SendMessage("OnContinue");
        return comics;
    }

    /// <summary>The player walks the unit to the cell, as the field's taps on the cell would order it.</summary>
    new static void Walk(IgUnit unit, IgCoord cell)
    {
        Assert.True(combat.TryFollowPath(unit, Path(unit, cell)));
    }

    /// <summary>The player picks the cell as the target, as a tap on it would.</summary>
    static void Target(IgCoord cell)
    {
        IgCombatUI.i.SelectCell(IgGrid.i.FindCellIndexById(cell.id));
    }

    static bool Blocked(IgSkill skill, IgUnit target)
    {
        return (combat.CanUseSkill(skill, target, IgCoord.invalid) & IgCombat.CantUseSkill.Blocked) != 0;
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

        // Rose walks there: the walk is blocked again, and the next ask is to pick the cell of the shotgun
        // (waypoint_1_b) as the target of her skill.
        Walk(rose, GameScenes.TutorialWaypoint1A);
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1B);
        Assert.Equal(GameScenes.TutorialWaypoint1A, rose.coord);
        Assert.True(IgTutorialHacks.blockUnitMove && IgTutorialHacks.blockUnitSkillA);
        Assert.False(IgTutorialHacks.blockCellSelect);

        // The cell picked, the step is done (the shotguns of the data wear no armor for the skill to strip): the
        // blocks are all back, and the next step turns to Sunny, who is asked to walk to her marked cell.
        Target(GameScenes.TutorialWaypoint1B);
        PlayUntil(() => combat.activeAlly == sunny);
        AssertEverythingBlocked();
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1C);
        Assert.False(IgTutorialHacks.blockUnitMove);
        Assert.True(IgTutorialHacks.blockUnitSkillA);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WhatTheTutorialBlocksIsRefusedUntilItLiftsTheBlock()
    {
        PressPlayAsNewPlayer();
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1A);
        IgUnit shotgun = EnemyAt(GameScenes.TutorialWaypoint1B);
        int ap = rose.ap;
        int health = shotgun.health;

        // While the tutorial asks for the walk, Rose's skills are refused as blocked and cost nothing.
        Assert.True(Blocked(rose.parms.primary, shotgun));
        Assert.False(combat.TryUseSkill(rose.parms.secondaryA, shotgun));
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

        // The steps done, Sunny is asked to fire her skill at the cell: skill A is lifted and goes through, while
        // her primary weapon stays refused. Its line of fire from her cell takes all four enemies of the first fight,
        // which ends that step: the next fight comes through the door and the end of the turn is left to the player.
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1B);
        Target(GameScenes.TutorialWaypoint1B);
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1C);
        Walk(sunny, GameScenes.TutorialWaypoint1C);
        PlayUntil(() => IgTutorialHacks.selectableCell == GameScenes.TutorialWaypoint1B);
        Target(GameScenes.TutorialWaypoint1B);
        PlayUntil(() => !IgTutorialHacks.blockUnitSkillA);
        Assert.True(Blocked(sunny.parms.primary, shotgun));
        Assert.False(Blocked(sunny.parms.secondaryA, shotgun));
        ap = sunny.ap;
        Assert.True(combat.TryUseSkill(sunny.parms.secondaryA, combat.targetCell));
        RunUntil(() => game.IsIdle());
        Assert.Equal(ap - sunny.parms.secondaryA.actualUseCost, sunny.ap);
        Assert.All(GameScenes.TutorialFirstEnemyCells, c => Assert.True(EnemyAt(c).dead));
        PlayUntil(() => !IgTutorialHacks.blockNextTurn);
        Assert.Equal(4, IgUnit.FindAliveUnits(IgUnit.Side.Team2).Length);
        Assert.Empty(exceptions);
    }
}
