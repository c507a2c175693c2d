using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The battle as the game joins it: the game starts (host/Scenes.cs), the team screen starts the mission mex_mini_4
/// (IgMissionLoader, as IgTeam_Logic's GO button does), the battle scene (GameScenes.BuildBattle) loads, the player
/// picks a difficulty on the loading screen, and the player's turn begins. The values come from
/// Resources/Data/Database.json: CHA_Assault_1 / CHA_Sniper_1 / CHA_Grenade_1 100 health, 2 armor, 10 AP, move cost 1;
/// ENM_BanditFat 60 health, 0 armor, 8 AP; w_assault 30 damage, 3 AP, range 5; w_sniper 5 AP, range 8;
/// w_bandit 20 damage, no pierce, 3 AP, range 4.
/// </summary>
public class BattleTests : GameDriver
{
    /// <summary>The battle started (GameDriver.StartBattle), the game still AWAKE on the loading screen; turnStarts
    /// gets the sides whose turns start from then on.</summary>
    static void StartBattle(List<IgUnit.Side> turnStarts = null)
    {
        GameDriver.StartBattle(onLoadingScreen: () =>
        {
            Assert.Equal(IgGameState.AWAKE, game.gameState);
            if (turnStarts != null)
                game.TurnStartEvent += turnStarts.Add;
        });
    }

    [Fact]
    public void TheTeamScreensStartLoadsTheBattleScenePlacesTheUnitsOnTheGridAndBeginsThePlayersTurn()
    {
        var turnStarts = new List<IgUnit.Side>();
        StartBattle(turnStarts);

        Assert.Empty(exceptions);
        Assert.Equal(IgMissionDifficulty.EASY, game.missionParams.difficulty);
        // The team stands on the team's spawns in the order of the team, the enemies on theirs, each on its cell's
        // centre, with the health, AP and armor of its record; their cells are closed to movement.
        string[] team = { "CHA_Assault_1", "CHA_Sniper_1", "CHA_Grenade_1" };
        Assert.Equal(team.Length + GameScenes.EnemyCells.Length, IgUnit.units.Length);
        for (int i = 0; i < team.Length; i++)
        {
            IgUnit u = Unit("team" + i);
            Assert.Equal(team[i], u.statId);
            Assert.Equal(IgUnit.Side.Team1, u.side);
            Assert.Equal(GameScenes.TeamCells[i], u.coord);
            Assert.Equal(new[] { 100, 10, 2 }, new[] { u.health, u.ap, u.stateArmor });
        }
        Assert.Equal(team, Array.ConvertAll(combat.playerTeam, u => u.statId));
        for (int i = 0; i < GameScenes.EnemyCells.Length; i++)
        {
            IgUnit u = Unit("enemy" + i);
            Assert.Equal(GameScenes.EnemyStats[i], u.statId);
            Assert.Equal(IgUnit.Side.Team2, u.side);
            Assert.Equal(GameScenes.EnemyCells[i], u.coord);
            Assert.Equal(new[] { 60, 8, 0 }, new[] { u.health, u.ap, u.stateArmor });
        }
        foreach (IgUnit u in IgUnit.units)
        {
            Assert.Equal(IgGrid.i.CalcCellCenterWithHeight(u.coord), u.position);
            Assert.True(game.graph.IsNodeLocked(game.graph.FindNodeIndexAt(u.coord)));
        }
        // The mission laid the enemies' bear traps on its trap zone's cells.
        foreach (IgCoord cell in GameScenes.TrapCells)
        {
            IgCombat.DropObject trap = combat.FindDropObjectAt(cell);
            Assert.Equal("beartrap", trap.desc.id);
            Assert.Equal(IgUnit.Side.Team2, trap.skill.owner.side);
        }

        // The player's turn 0 has begun: the first of the team is active, the screen and the input are the player's.
        Assert.Equal(new[] { IgUnit.Side.Team1 }, turnStarts.ToArray());
        Assert.Equal(IgUnit.Side.Team1, combat.side);
        Assert.Equal(0, combat.turn);
        Assert.True(combat.IsControledByPlayer(combat.side));
        Assert.Same(Unit("team0"), combat.activeAlly);
        Assert.True(IgCombatUI.i.mainPanel.gameObject.activeSelf);
        Assert.True(IgCombatUI.i.UnitActions.panel.gameObject.activeSelf);
    }

    [Fact]
    public void AnAttackSpendsAPHurtsByTheWeaponsDamageDrawsReturnFireThatWearsArmorAndKillsWhenHealthRunsOut()
    {
        StartBattle();
        IgUnit assault = Unit("team0");
        IgUnit bandit = Unit("enemy0");   // 4 cells north: in w_assault's range 5, and the assault in w_bandit's range 4

        // The player selects the assault and the bandit, and taps the primary weapon's button on the action bar
        // (pressed and let go on it): the weapon fires at the target.
        IgCombatUI.i.SelectUnit(assault);
        IgCombatUI.i.SelectEnemy(bandit);
        Assert.Same(bandit, combat.targetEnemy);
        Assert.Same(assault.parms.primary, IgCombatUI.i.UnitActions.GetRightButtonSkill(0));
        UIButton fire = IgCombatUI.i.UnitActions.rightSkillButtons[0].GetComponent<UIButton>();
        Tap((IUIObject)fire);
        RunUntil(() => game.IsIdle(false, false));

        Assert.Equal(10 - 3, assault.ap);
        Assert.Equal(60 - 30, bandit.health);
        // The bandit fired back (3 AP): its shot pierces one point of armor, and health is hurt only once armor is gone.
        Assert.Equal(8 - 3, bandit.ap);
        Assert.Equal(100, assault.health);
        Assert.Equal(2 - 1, assault.stateArmor);

        // The second shot kills: a dead unit fires nothing back, and its cell opens to movement.
        Assert.True(combat.TryUseSkill(assault.parms.primary, bandit));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(10 - 6, assault.ap);
        Assert.True(bandit.dead);
        Assert.Equal(0, bandit.health);
        Assert.Equal(8 - 3, bandit.ap);
        Assert.Equal(new[] { Unit("enemy1") }, IgUnit.FindAliveUnits(IgUnit.Side.Team2));
        Assert.False(game.graph.IsNodeLocked(game.graph.FindNodeIndexAt(bandit.coord)));

        // A dead target and one out of range can't be shot, and a refused shot costs nothing.
        Assert.True((combat.CanUseSkill(assault.parms.primary, bandit, IgCoord.invalid) & IgCombat.CantUseSkill.TargetIsDead) != 0);
        Assert.True((combat.CanUseSkill(assault.parms.primary, Unit("enemy1"), IgCoord.invalid) & IgCombat.CantUseSkill.OutOfRange) != 0);
        Assert.False(combat.TryUseSkill(assault.parms.primary, Unit("enemy1")));
        Assert.Equal(10 - 6, assault.ap);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ThePlayersTapsOnTheFieldSelectAnAllyWalkItWhereItsAPPaysAndTargetAnEnemy()
    {
        StartBattle();
        IgUnit assault = Unit("team0");
        IgUnit sniper = Unit("team1");
        IgUnit bandit = Unit("enemy0");
        // The first turn has begun with the first ally's weapon on the action bar.
        Assert.Same(assault, combat.activeAlly);
        Assert.Same(assault.parms.primary, IgCombatUI.i.UnitActions.GetRightButtonSkill(0));

        // A tap on the sniper makes it the active ally, with its weapon on the bar.
        TapCell(sniper.coord);
        Assert.Same(sniper, combat.activeAlly);
        Assert.Same(sniper.parms.primary, IgCombatUI.i.UnitActions.GetRightButtonSkill(0));

        // A double tap on a free cell three steps north walks it there for 3 AP.
        IgCoord goal = new IgCoord(3, 2);
        TapCell(goal, 2);
        Assert.False(sniper.isIdle);
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(goal, sniper.coord);
        Assert.Equal(10 - 3, sniper.ap);

        // A cell 9 steps away is more than its 7 AP pay for: it is selected, and the walk refused, nothing spent.
        IgCoord far = new IgCoord(7, 7);
        TapCell(far, 2);
        RunSeconds(1f);
        Assert.Equal(far, combat.targetCell);
        Assert.Equal(goal, sniper.coord);
        Assert.Equal(7, sniper.ap);

        // A tap on the bandit targets it.
        TapCell(bandit.coord);
        Assert.Same(bandit, combat.targetEnemy);
        Assert.Same(sniper, combat.activeAlly);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ThePauseButtonPausesTheBattleUnderThePauseMenuBackReturnsToPlayAndExitConfirmedGivesItUpToTheEndScreen()
    {
        SkipTutorial();   // the pause menu's help is open to a player who has done the first tutorial
        StartBattle();
        IgGamePauseMenu menu = IgSingletonMonoBehaviour<IgGamePauseMenu>.i;
        RalreVoInputHelper back = Field<RalreVoInputHelper>(menu, "backButton");
        RalreVoInputHelper exit = Field<RalreVoInputHelper>(menu, "exitGameBtn");
        Action pause = () =>
        {
            Tap((IUIObject)IgCombatUI.i.IngameMenuButton.GetComponent<UIButton>());
            // The menu's back answers once the menu has come in.
            RunUntil(() => menu.isShow && !back.block);
        };

        // The pause button: the menu comes in over the background with the mission's name, and the battle waits.
        pause();
        Assert.True(menu.isShow);
        Assert.True(IgBackground.i.isShown);
        Assert.True(game.isPaused);
        Assert.Equal(Text(game.missionParams.mission.GetNameTag()), Field<IgLocalized>(menu, "missionName").GetComponent<SpriteText>().Text);
        // The field under the menu takes no tap: the sniper is not selected, a double tap on a cell walks no one.
        IgUnit assault = Unit("team0");
        TapCell(Unit("team1").coord);
        TapCell(new IgCoord(3, 0), 2);
        RunSeconds(1f);
        Assert.Same(assault, combat.activeAlly);
        Assert.Equal((GameScenes.TeamCells[0], 10), (assault.coord, assault.ap));

        // Options opens over the menu, switches the language there, and its back returns to the menu; so does help's.
        Func<bool> inPause = () => Field<IgGamePauseMenu.StateEnum>(menu, "state") == IgGamePauseMenu.StateEnum.PAUSE && !back.block;
        IgOptionsMenu options = IgSingletonMonoBehaviour<IgOptionsMenu>.i;
        Tap(Field<RalreVoInputHelper>(menu, "optionsBtn"));
        RunUntil(() => options.IsShow && !UIManager.instance.blockInput);
        Tap(options.tabs[0].stateList.GetItem(0).gameObject.GetComponentInChildren<RalreVoInputHelper>());
        Assert.Equal("RUSSIAN", IgSingletonClassic<IgLocalization>.i.currentLanguage);
        Tap(options.backBtn);
        RunUntil(() => !options.IsShow && inPause());
        IgGuideTitle help = IgSingletonMonoBehaviour<IgGuideTitle>.i;
        Tap(Field<RalreVoInputHelper>(menu, "helpBtn"));
        RunUntil(() => help.panels[0].gameObject.activeSelf && !UIManager.instance.blockInput);
        Tap(help.backButton);
        RunUntil(() => !help.panels[0].gameObject.activeSelf && inPause());
        Assert.True(menu.isShow && game.isPaused);

        // Back: the menu goes, the battle goes on, and a tap on the sniper selects it.
        Tap(back);
        RunUntil(() => !game.isPaused);
        Assert.False(menu.isShow);
        Assert.False(IgBackground.i.isShown);
        TapCell(Unit("team1").coord);
        Assert.Same(Unit("team1"), combat.activeAlly);

        // Exit asks to be tapped again; confirmed, the battle is given up and the end screen shows it.
        pause();
        Tap(exit);
        Assert.True(Field<UIPanel>(menu, "confirmExitPanel").gameObject.activeSelf);
        Assert.Equal(IgGameState.COMBAT, game.gameState);
        Tap(exit);
        RunUntil(() => game.gameState == IgGameState.SURRENDER);
        IgMissionEndMenu end = IgCombatUI.i.missionEndMenu;
        RunUntil(() => !string.IsNullOrEmpty(end.mission_name.Text), 600);
        Assert.Equal(Text(new IgLocalizationTag("GUI_ME_SURRENDER")), end.title.Text);
        Assert.False(menu.isShow);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ADoubleTapOnTheAllysButtonOpensItsInfoScreenWhoseBackReturnsToTheBattle()
    {
        StartBattle();
        IgUnitInfoScene info = IgSingletonMonoBehaviour<IgUnitInfoScene>.i;
        IUIObject ally = IgCombatUI.i.UnitActions.allyButton.GetComponent<UIButton>();
        Tap(ally);
        Tap(ally);
        // The screen takes the input from the field and comes in on the active ally, the battle's panel out of sight.
        Assert.True(IgCombatUI.i.IsUnitInfoOpen());
        RunUntil(() => !UIManager.instance.blockInput, 600);
        Assert.False(IgSingletonMonoBehaviour<IgInput>.i.IsEnabled);
        Assert.Equal(Text(IgUnit.GetNameTag("CHA_Assault_1")), Field<IgLocalized>(info.InfoArc, "unitName").GetComponent<SpriteText>().Text);
        Assert.False(IgCombatUI.i.mainPanel.gameObject.activeSelf);
        // The screen holds the ally's special idles back while it shows it.
        Assert.True(Unit("team0").animator.disableSpecialIdle);

        Tap(info.backButton);
        RunUntil(() => !IgCombatUI.i.IsUnitInfoOpen() && !UIManager.instance.blockInput, 600);
        Assert.True(IgSingletonMonoBehaviour<IgInput>.i.IsEnabled);
        Assert.True(IgCombatUI.i.mainPanel.gameObject.activeSelf);
        // Back lets it go: the ally plays its special idles on the field again.
        Assert.False(Unit("team0").animator.disableSpecialIdle);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheTeamsMembersBeyondTheSpawnsWhoseSlotsMatchEachStandOnAFreeTeamSpawnOfTheirOwn()
    {
        // Only the first team spawn takes a slot (the others are not the team's, as their inspector would say), so
        // the second and the third of the team are left to the free spawns.
        GameDriver.StartBattle(setUpScene: () =>
        {
            foreach (string name in new[] { "team1", "team2" })
            {
                Spawn(name).toTeam = false;
                Spawn(name).UpdatePlayerSlots();
            }
        });

        // Each of the three stands on a team spawn's cell of its own, none on another's.
        Assert.Equal(GameScenes.TeamCells.Select(c => c.id).OrderBy(id => id), combat.playerTeam.Select(u => u.coord.id).OrderBy(id => id));
        Assert.Empty(exceptions);
    }

    static IgCoord[] Cells(IgCombat.PathDetails details)
    {
        return Array.ConvertAll(details.path, n => game.graph[n].coord);
    }

    [Fact]
    public void AUnitWalksThePathTheGraphFindsAroundFencesAndUnitsAsFarAsItsAPPays()
    {
        StartBattle();
        IgUnit grenade = Unit("team2");   // (0,6), south of the wall between rows 2 and 3 from column 4 east

        // Straight north is fenced off: the path goes west round the wall's end, one side step at a time.
        IgCoord goal = new IgCoord(4, 6);
        IgCombat.PathDetails details = Path(grenade, goal);
        IgCoord[] cells = Cells(details);
        Assert.Equal(grenade.coord, cells[0]);
        Assert.Equal(goal, cells[cells.Length - 1]);
        Assert.Equal(10 + 1, cells.Length);
        for (int i = 1; i < cells.Length; i++)
        {
            Assert.Equal(1, cells[i - 1].ManhattanDistance(cells[i]));
            Assert.False(IgGrid.i.IsStepFenced(cells[i - 1], cells[i], true));
        }
        Assert.Equal(10, details.stepsAvailable);

        Assert.True(combat.TryFollowPath(grenade, details));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(goal, grenade.coord);
        Assert.Equal(IgGrid.i.CalcCellCenterWithHeight(goal), grenade.position);
        Assert.Equal(0, grenade.ap);

        // A living unit's cell is walked round, and can't be the goal (the path stays on the unit's own cell).
        IgUnit assault = Unit("team0");
        IgCoord bandit = Unit("enemy0").coord;
        cells = Cells(Path(assault, new IgCoord(5, 1)));
        Assert.DoesNotContain(bandit, cells);
        Assert.Equal(7 + 1, cells.Length);
        Assert.Equal(new[] { assault.coord }, Cells(Path(assault, bandit)));

        // The sniper shoots first (5 of its 10 AP), then walks as far as the rest pays: 5 of 7 cells.
        IgUnit sniper = Unit("team1");
        Assert.True(combat.TryUseSkill(sniper.parms.primary, Unit("enemy0")));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(5, sniper.ap);
        details = Path(sniper, new IgCoord(7, 2));
        Assert.Equal(5, details.stepsAvailable);
        Assert.True(combat.TryFollowPath(sniper, details));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal(new IgCoord(5, 2), sniper.coord);
        Assert.Equal(0, sniper.ap);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void EndingTheTurnOnTheButtonHandsTheTurnToTheEnemyAndItsEndBackToThePlayerWithAPRefilled()
    {
        var turnStarts = new List<IgUnit.Side>();
        var turnEnds = new List<IgUnit.Side>();
        StartBattle(turnStarts);
        game.TurnEndEvent += turnEnds.Add;
        IgUnit assault = Unit("team0");
        Walk(assault, new IgCoord(1, 1));
        Assert.Equal(9, assault.ap);

        // The end-turn button asks for a confirmation; confirming ends the player's turn.
        IgNextTurnButton button = IgCombatUI.i.NextTurnButton;
        Tap(button.button.Control);
        Assert.True(button.confirmationPanel.gameObject.activeSelf);
        Tap(button.confirmationButton.Control);
        Assert.Equal(new[] { IgUnit.Side.Team1 }, turnEnds.ToArray());

        // The enemy's turn: the AI plays it and ends it, and the player's turn 1 begins.
        RunUntil(() => turnStarts.Count == 3, 3000);
        Assert.Equal(new[] { IgUnit.Side.Team1, IgUnit.Side.Team2, IgUnit.Side.Team1 }, turnStarts.ToArray());
        Assert.Equal(new[] { IgUnit.Side.Team1, IgUnit.Side.Team2 }, turnEnds.ToArray());
        Assert.Equal(IgUnit.Side.Team1, combat.side);
        Assert.Equal(1, combat.turn);
        Assert.Equal(10, assault.ap);
        RunUntil(() => IgSingletonMonoBehaviour<IgInput>.i.IsEnabled && game.IsIdle(false, false));
        Assert.True(combat.IsControledByPlayer(combat.side));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheChallengesOfferedInTheMenuCountTheBattlesEventsAndOneMetIsCompleteInTheProfile()
    {
        // The menu offers the player the data's challenges; mex_mini_4 is played with challenges on, as the
        // missions of the MEX pack's story are.
        GameDriver.StartBattle(inMenu: () =>
        {
            IgChallengePanel panel = IgChallengePanel.i;
            Tap(panel.button);
            Assert.Equal(new[] { "attacks", "kills", "no_losses" }.Select(id => Text(IgSingletonClassic<IgChallengesManager>.i.GetChallengeInfo(id).name)).OrderBy(t => t),
                panel.rows.Select(r => r.GetComponent<SpriteText>().Text).OrderBy(t => t));
            Tap(panel.button);
            IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator("mex_mini_4").challengesEnabled = true;
        });
        IgChallengesManager challenges = IgSingletonClassic<IgChallengesManager>.i;
        IgChallengeInfo attacks = challenges.GetChallengeInfo("attacks"), kills = challenges.GetChallengeInfo("kills");
        Assert.True(attacks.currentManaged && kills.currentManaged);

        // Two attacks are asked for: the first counts one, the second (which kills) meets it and counts the kill.
        IgUnit assault = Unit("team0"), bandit = Unit("enemy0");
        Assert.True(combat.TryUseSkill(assault.parms.primary, bandit));
        RunUntil(() => game.IsIdle(false, false));
        Assert.Equal((1, false), (attacks.progress, attacks.complete));
        Assert.True(combat.TryUseSkill(assault.parms.primary, bandit));
        RunUntil(() => game.IsIdle(false, false));
        Assert.True(attacks.complete);
        Assert.Equal((1, false), (kills.progress, kills.complete));
        Assert.NotNull(Profile.GetCompleteChallenge("attacks"));
        Assert.Null(Profile.GetCompleteChallenge("kills"));
        Assert.Equal(attacks.score, Profile.challengePoints);
        Assert.Empty(exceptions);
    }
}
