using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Energy (IgEnergyManager, available on every platform: its isAvailable is true) as the main menu uses it: the
/// energy panel (IgEnergyPanel, host/Scenes.cs) shows with the missions and team screens; GO on the team screen
/// spends one energy on a mission that takes energy and starts it, and with none left keeps the mission and opens
/// the energy list, which sells the refill. Missing energy comes back one at a time, every recovery time of play.
/// Resources/Data/Database.json: energy_max_count 10, energy_price_gems 1, start_gems_count 10; mex_p1 takes energy;
/// the recovery time is the longest energy_recovery of the won missions, at least 10 s (soma_g1: 15 s).
/// </summary>
public class EnergyTests : GameDriver
{
    static IgEnergyManager Energy { get { return IgSingletonClassic<IgEnergyManager>.i; } }

    [Fact]
    public void GoSpendsEnergyWithNoneLeftTheListOffersTheRefillAndEnergyComesBackEveryRecoveryTime()
    {
        // A player who has done the tutorial, won soma_g1 and started ten missions: no energy left.
        SkipTutorial(() =>
        {
            Profile.SetMissionCompleted("soma_g1", IgMissionDifficulty.EASY);
            Assert.Equal(15, Profile.EnergyRecoveryTime());
            for (int i = 0; i < 10; i++)
                Assert.True(Energy.SpentEnergyToMission("mex_p1"));
            Assert.False(Energy.SpentEnergyToMission("mex_p1"));
        });

        // The game starts (game time from 0); the countdown to the next energy runs from then.
        var refills = new List<(float time, int energy)>();
        IgGameEvent.AddHandler(e =>
        {
            var energy = e as IgGameEvent.EnergyEvent;
            if (energy != null && !energy.byUser)
                refills.Add((Time.time, energy.count_new));
        });
        StartGame();
        Assert.Equal(0, Energy.GetCurrentEnergy());
        Assert.True(Energy.IsRecovering);
        // When the first energy is due: the countdown left, counted from the pulse before this frame.
        float due = Time.time + Energy.RecoveryTime;

        // Play, the first country, GO: the team screen for mex_p1, the energy panel with its cars all off.
        GoToTeamScreen();
        Assert.Empty(refills);
        IgEnergyPanel panel = IgEnergyPanel.i;
        Assert.True(panel.IsShow);
        IgAutoSetupIcon[] cars = Field<IgAutoSetupIcon[]>(panel, "cars");
        Assert.Equal(Enumerable.Repeat(IgEnergyList.car_off, 10), cars.Select(c => c.icontag));

        // GO with no energy: the mission stays, and the energy list opens offering the refill for a gem.
        Tap(Menu.teamLogic.goButton);
        RunSeconds(1f);
        NoExceptions();
        Assert.Equal(GameScenes.MainMenuScene, Application.loadedLevelName);
        Assert.Equal(0, Energy.GetCurrentEnergy());
        Assert.Equal("mex_p1", panel.storedMission.ident);
        IgEnergyList list = Field<IgEnergyList>(panel, "list");
        Assert.True(list.IsShow);
        Assert.Equal("1", Field<SpriteText>(list, "price_count").Text);
        Assert.Equal(IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.BUY_ENERGY_BUTTON), Field<SpriteText>(list, "energy_buy_button_text").Text);
        Assert.True(Field<RalreVoInputHelper>(list, "energy_buy_button").renderer.enabled);

        // The gems spent while the list is open: its text and button turn to buying gems in place, with no new
        // animation of its panel; the gems back, the refill is offered again.
        int startGems = Profile.gems;
        Profile.SpentGems(startGems, IgReasonForSpending.None);
        EngineLoop.Frame();
        Assert.False(Field<UIPanel>(list, "updatePanel").IsTransitioning);
        Assert.Equal(Text(IgLocTag.BUY_GEMS), Field<SpriteText>(list, "energy_buy_button_text").Text);
        Profile.AddGems(startGems);
        EngineLoop.Frame();
        Assert.Equal(Text(IgLocTag.BUY_ENERGY_BUTTON), Field<SpriteText>(list, "energy_buy_button_text").Text);

        // Energy comes back one at a time: the first when the countdown is out, each next one a recovery
        // time (15 s) of play later; the countdown is checked on a pulse (every 0.25 s), so each comes at most a
        // pulse and a frame late.
        RunUntil(() => refills.Count == 3, 60 * 30);
        Assert.Equal(new[] { 1, 2, 3 }, refills.Select(r => r.energy));
        Assert.InRange(refills[0].time, due - 0.3f, due + 0.3f);
        for (int k = 1; k < 3; k++)
            Assert.InRange(refills[k].time - refills[k - 1].time, 15f, 15f + 0.3f);
        Assert.Equal(3, Energy.GetCurrentEnergy());

        // The refill: a gem buys full energy.
        int gems = Profile.gems;
        Tap(Field<RalreVoInputHelper>(list, "energy_buy_button"));
        RunSeconds(1f);
        NoExceptions();
        Assert.Equal(10, Energy.GetCurrentEnergy());
        Assert.Equal(gems - 1, Profile.gems);
        Assert.False(Energy.IsRecovering);

        // GO again: one energy is spent and the mission's scene loads.
        Tap(Field<RalreVoInputHelper>(list, "backButton"));
        RunSeconds(1f);
        Assert.False(list.IsShow);
        Tap(Menu.teamLogic.goButton);
        Assert.Equal(9, Energy.GetCurrentEnergy());
        Assert.True(Energy.IsRecovering);
        RunUntil(() => Application.loadedLevelName == "MEX_Mission_P1", 300);
    }

    [Fact]
    public void AfterTheMaxEnergyIsLoweredThePanelsNextShowKeepsOnlyThatManyCars()
    {
        SkipTutorial();
        StartGame();
        IgEnergyPanel panel = IgEnergyPanel.i;
        Assert.Equal(10, Field<IgAutoSetupIcon[]>(panel, "cars").Length);

        // The data's max lowered (as a data update would), then the panel shows with the team screen.
        IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().energy_max_count = 4;
        GoToTeamScreen();
        IgAutoSetupIcon[] cars = Field<IgAutoSetupIcon[]>(panel, "cars");
        Assert.Equal(4, cars.Length);
        Assert.All(cars, car => Assert.True(car != null));
    }
}
