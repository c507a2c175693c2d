using System;
using UnityEngine;
using Xunit;

/// <summary>
/// The end of a mission as the game joins it: a player who has done the tutorial and the MEX pack's story starts a
/// mission from the main menu (GameScenes), the battle ends in victory (the mission's script decides it when the last
/// enemy dies) or in defeat (the last ally dies), the end screen tallies the reward, the profile keeps the result,
/// and the end screen's back button returns to the main menu, whose achievements screen lists the achievements won.
/// </summary>
public class MissionEndTests : GameDriver
{
    public MissionEndTests()
    {
        // The tutorial is done and the MEX pack's story missions are won: the KNDR pack is open.
        SkipTutorial(() =>
        {
            foreach (IgDatabase.Mission m in IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.MEX).missions)
                if (m.pack_progress > 0)
                    Profile.SetMissionCompleted(m.ident, IgMissionDifficulty.EASY);
            Profile.UpdatePackProgress();
        });
    }

    /// <summary>Frames until done; the player skips the mission's dialogs with the dialog window's skip-all button.</summary>
    static void RunUntil(Func<bool> done, int maxFrames = 1000)
    {
        GameDriver.RunUntil(done, maxFrames, () =>
        {
            IgDialogUI dialog = IgCombatUI.isInstantiated ? IgCombatUI.i.Dialog : null;
            if (dialog != null && dialog.skipAllPanel.gameObject.activeSelf)
                Tap(dialog.skipAllButton.Control);
        });
    }

    /// <summary>From the start to the main menu, then the mission started with the team as the team screen's GO
    /// starts it; EASY is tapped on the loading screen, and frames run until the player's turn has begun.</summary>
    void StartMission(string mission, Action setUpBattleScene = null)
    {
        GameScenes.RegisterMissionEnd();
        StartGame(setUpBattleScene);
        LoadMission(mission);
        IgLoadingUI loading = IgSingletonMonoBehaviour<IgLoadingUI>.i;
        RunUntil(() => IgSingletonMonoBehaviour<IgGame>.isInstantiated && loading.difficulty.gameObject.activeSelf);
        Tap((IUIObject)loading.diffBtns[(int)(IgMissionDifficultyIndex)IgMissionDifficulty.EASY]);
        RunUntil(() => game.gameState == IgGameState.COMBAT && !loading.isActive && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled
            && combat.IsControledByPlayer(combat.side));
    }

    void Shoot(IgUnit shooter, IgUnit target)
    {
        Assert.True(combat.TryUseSkill(shooter.parms.primary, target));
        RunUntil(() => game.IsIdle(false, false) || game.gameState != IgGameState.COMBAT);
    }

    [Fact]
    public void WinningTheMissionShowsTheTallyPaysTheRewardAndTheChestCompletesTheMissionAndBackOpensTheNextInTheMenu()
    {
        int moneyBefore = Profile.money;
        StartMission("kndr1");
        Assert.False(Profile.IsMissionComplete("kndr1"));
        Assert.False(Profile.IsMissionAvailable("kndr2"));

        // The assault and the sniper each kill a bandit with two shots; the last death wins the mission.
        Shoot(Unit("team0"), Unit("enemy0"));
        Shoot(Unit("team0"), Unit("enemy0"));
        Assert.Equal(IgGameState.COMBAT, game.gameState);
        Shoot(Unit("team1"), Unit("enemy1"));
        Shoot(Unit("team1"), Unit("enemy1"));
        RunUntil(() => game.gameState == IgGameState.VICTORY);

        // The end screen comes in with the victory's panels.
        IgMissionEndMenu end = IgCombatUI.i.missionEndMenu;
        RunUntil(() => !string.IsNullOrEmpty(end.mission_name.Text), 600);
        Assert.Equal(Text(new IgLocalizationTag("GUI_ME_VICTORY")), end.title.Text);
        Assert.Equal(Text(IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator("kndr1").GetNameTag()), end.mission_name.Text);
        Assert.True(end.victory_elements.gameObject.activeSelf);
        Assert.False(end.defeat_elements.gameObject.activeSelf);
        Assert.False(IgCombatUI.i.mainPanel.gameObject.activeSelf);

        // The result is in the profile: the mission won, the next of the pack open, the reward paid and the chest,
        // which the first kill dropped (a new player's chest is the free one), in the first loot slot.
        IgGame.Reward reward = game.reward;
        Assert.True(Profile.IsMissionComplete("kndr1"));
        Assert.True(Profile.IsMissionDifficultyVictoried("kndr1", IgMissionDifficulty.EASY));
        Assert.True(Profile.IsMissionAvailable("kndr2"));
        Assert.Equal(3, reward.rating);            // all alive at full health (return fire wore armor only)
        Assert.Equal(50, reward.bonusMoney);        // the EASY bonus of the mission variables
        Assert.Equal(0.25f, reward.modFactor);      // the three stars' 25%
        Assert.Equal("chest_brown", reward.lootChest);
        Assert.Equal(0, reward.place);
        Assert.Equal("chest_brown", Profile.loot(0));
        Assert.True(reward.totalMoney > 0);
        Assert.Equal(moneyBefore + reward.totalMoney, Profile.money);
        IgStats stats = IgSingletonClassic<IgStats>.i;
        Assert.Contains(stats.common.missions, m => m.mission == stats.GetId("kndr1") && m.victory);

        // The tally counts up to the totals; back skips the chest's move, then closes the screen, and the menu opens
        // on the next mission.
        RunUntil(() => end.total.Text == reward.totalMoney.ToString(), 900);
        Assert.Equal(reward.lootMoney.ToString(), end.allLoot.Text);
        Assert.Equal("+ " + reward.bonusMoney, end.bonus.Text);
        BackUntilLeft(end);
        RunUntil(() => GameScenes.MainMenuShown, 900);
        Assert.Equal("kndr2", IgMissionLoader.Parameters.mission.ident);
        // The battle earned the achievements of the first kill and of a win with no loss; the menu notifies them in
        // their order.
        IgNotificationUI note = IgSingletonMonoBehaviour<IgNotificationUI>.i;
        RunUntil(() => note.isShows, 300);
        Assert.Equal("first_kill", note.icon.icontag);
        Assert.Equal(Text(new IgAchievementInfo { id = "first_kill" }.name), note.title.GetComponent<SpriteText>().Text);
        Assert.False(note.isEmpty);
        Assert.Empty(exceptions);

        // Back on the main screen, its achievements button lists every achievement, the two won marked; back closes
        // the screen and the main screen comes back.
        Tap(Menu.missionsLogic.backButton);
        RunSeconds(1f);
        IgAchievementCenter center = IgSingletonMonoBehaviour<IgAchievementCenter>.i;
        Tap(Menu.demoLogic.achcenter);
        RunSeconds(1f);
        Assert.True(center.panels[0].gameObject.activeSelf);
        string[] ids = { "first_kill", "kills_100", "no_losses" };
        Assert.Equal(ids.Length, center.list.Count);
        for (int i = 0; i < ids.Length; i++)
        {
            GameObject row = center.list.GetItem(i).gameObject;
            var info = new IgAchievementInfo { id = ids[i] };
            Assert.Equal(Text(info.name), RalreVoManager.GetComponent<SpriteText>(row, "name").Text);
            Assert.Equal(Text(info.description), RalreVoManager.GetComponent<SpriteText>(row, "description").Text);
            Assert.Equal(ids[i] != "kills_100", RalreVoManager.GetComponent<Transform>(row, "won").gameObject.activeSelf);
        }
        Tap(center.backButton);
        RunSeconds(1f);
        Assert.False(center.panels[0].gameObject.activeSelf);
        Assert.True(Field<UIPanel>(Menu.demoLogic, "title").gameObject.activeSelf);
        NoExceptions();

        // What was saved stays at the next start.
        DataWorld.Restart();
        Assert.True(Profile.IsMissionComplete("kndr1"));
        Assert.Equal(moneyBefore + reward.totalMoney, Profile.money);
        Assert.Equal("chest_brown", Profile.loot(0));
    }

    [Fact]
    public void WhenTheLastAllyDiesTheDefeatBoxOffersThePhoenixAndGivingUpEndsTheMissionLostAndUncompleted()
    {
        int moneyBefore = Profile.money;
        StartMission("mex_mini_4");
        IgDefeatBox box = IgCombatUI.i.DefeatBox;

        // The team dies on the player's turn; while a phoenix can raise one of them the battle goes on, and the
        // defeat box comes in with the items panel opened on the phoenix.
        foreach (IgUnit ally in combat.playerTeam)
            ally.Kill(IgUnit.DieReason.Unknown);
        RunUntil(() => IgCombatUI.i.IsShownDefeatBox(), 300);
        Assert.True(IgMissionScript.AllAlliesIsDead());
        Assert.All(combat.playerTeam, u => Assert.True(u.canResurrectByPhoenix));
        Assert.Equal(IgGameState.COMBAT, game.gameState);
        Assert.True(box.GetComponentInChildren<UIPanel>(true).gameObject.activeSelf);
        Assert.Equal(IgItemGamePlay.PanelState.OPENED, IgCombatUI.i.ItemsPanel.GetCurrentShowState());
        Assert.Contains(IgCombatUI.i.ItemsPanel.elements, e => e.Id == IgDatabase.ShopItem.i_phoenix);
        // The box's advice shows the phoenix's effect on its icon.
        RunSeconds(1.5f);
        NoExceptions();

        // The player gives up: the box goes, the mission is lost, and the end screen shows the defeat.
        RalreVoInputHelper giveUp = box.GetComponentInChildren<RalreVoInputHelper>(true);
        Tap(giveUp.Control);
        RunUntil(() => game.gameState == IgGameState.DEFEAT, 300);
        Assert.False(IgCombatUI.i.IsShownDefeatBox());
        IgMissionEndMenu end = IgCombatUI.i.missionEndMenu;
        RunUntil(() => !string.IsNullOrEmpty(end.mission_name.Text), 600);
        Assert.Equal(Text(new IgLocalizationTag("GUI_ME_DEFEAT")), end.title.Text);
        Assert.True(end.defeat_elements.gameObject.activeSelf);
        Assert.False(end.victory_elements.gameObject.activeSelf);

        // The mission is played but not completed, no chest is won, and the fixed reward is cut by the defeat's 90%.
        IgGame.Reward reward = game.reward;
        Assert.True(Profile.IsMissionPlayed("mex_mini_4"));
        Assert.False(Profile.IsMissionComplete("mex_mini_4"));
        Assert.Equal(0, reward.rating);
        Assert.Equal(300, reward.lootMoney);
        Assert.Equal(-0.9f, reward.modFactor);
        Assert.Null(reward.lootChest);
        Assert.Equal(string.Empty, Profile.loot(0) ?? string.Empty);
        Assert.Equal(moneyBefore + reward.totalMoney, Profile.money);

        // Back returns to the menu's missions, on the mission lost.
        RunUntil(() => end.total.Text == reward.totalMoney.ToString(), 900);
        BackUntilLeft(end);
        RunUntil(() => GameScenes.MainMenuShown, 900);
        Assert.Equal("mex_mini_4", IgMissionLoader.Parameters.mission.ident);
        Assert.Empty(exceptions);
    }
}
