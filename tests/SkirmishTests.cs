using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The skirmish as the game plays it: mex_skirmish_1 (scene MEX_Skirmish_1, host/Scenes.cs) runs IgSkirmishScript in
/// ROUND mode with GameScenes.SkirmishWaves waves; each wave has its skirmish spawn (IgSkirmishSpawn with IgAutoSpawn),
/// whose units come out on the enemies' turns of that wave as their delay says. A wave ends when its units are all out
/// and dead; the next begins at the next turn's start, and the end of the last one wins the skirmish, which the end
/// screen shows before its back returns to the main menu.
/// ENM_BanditFat 60 health, ENM_BanditHood 60 health, no armor; w_assault 30 damage, 3 AP.
/// </summary>
public class SkirmishTests : GameDriver
{
    static IgUnit[] Enemies { get { return IgUnit.units.Where(u => u.originalSide == IgUnit.Side.Team2).ToArray(); } }

    /// <summary>The player ends the turn on the button; the enemies' turn runs until the player's next has begun (or
    /// the battle is over).</summary>
    void EndTurn(List<IgUnit.Side> turnStarts)
    {
        int starts = turnStarts.Count;
        IgNextTurnButton button = IgCombatUI.i.NextTurnButton;
        Tap(button.button.Control);
        Tap(button.confirmationButton.Control);
        RunUntil(() => game.gameState != IgGameState.COMBAT
            || turnStarts.Count >= starts + 2 && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled && game.IsIdle(false, false), 3000);
        NoExceptions();
    }

    /// <summary>The team fires its primary weapons at the enemies in reach until no shot is left.</summary>
    void FireAtEnemies()
    {
        bool fired = true;
        while (fired && game.gameState == IgGameState.COMBAT)
        {
            fired = false;
            foreach (IgUnit ally in combat.playerTeam.Where(u => u.alive))
                foreach (IgUnit enemy in Enemies.Where(u => u.alive))
                    if (combat.CanUseSkill(ally.parms.primary, enemy, IgCoord.invalid) == 0 && combat.TryUseSkill(ally.parms.primary, enemy))
                    {
                        RunUntil(() => game.IsIdle(false, false));
                        fired = true;
                        break;
                    }
        }
        NoExceptions();
    }

    /// <summary>A unit that came out: its stat, the wave then, the enemies' turn of the battle it came on, and whether
    /// every unit out before it was dead by then.</summary>
    struct Out { public string statId; public int wave; public int turn; public bool othersDead; }

    [Fact]
    public void EachWavesUnitsComeOutTurnByTurnKillingAWaveBringsTheNextAndTheLastWinsTheSkirmish()
    {
        StartGame();
        LoadMission("mex_skirmish_1");
        RunUntil(() => Application.loadedLevelName == GameScenes.SkirmishScene && IgSingletonMonoBehaviour<IgGame>.isInstantiated);
        var turnStarts = new List<IgUnit.Side>();
        game.TurnStartEvent += turnStarts.Add;
        IgSkirmishScript script = (IgSkirmishScript)UnityEngine.Object.FindObjectOfType(typeof(IgSkirmishScript));
        var outs = new List<Out>();
        IgGameEvent.AddHandler(e =>
        {
            var spawn = e as IgGameEvent.Spawn;
            if (spawn != null)
                outs.Add(new Out { statId = spawn.unit.statId, wave = script.GetWaveManager().GetWave().GetNumber(), turn = combat.turn,
                    othersDead = Enemies.All(u => u == spawn.unit || u.dead) });
        });

        // A skirmish skips the choice of difficulty (HARD) and begins wave 1 with the player's turn: no enemy is out yet.
        RunUntil(() => game.gameState == IgGameState.COMBAT && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled && game.IsIdle(false, false));
        NoExceptions();
        IgSkirmishWaveManagerImpl waves = script.GetWaveManager();
        Assert.Equal(IgMissionDifficulty.HARD, game.missionParams.difficulty);
        Assert.Equal(IgStats.MissionMode.SkirmishRound, script.GetMode());
        Assert.Equal(1, waves.GetWave().GetNumber());
        Assert.Equal("1", IgCombatUI.i.CounterPanel.text.Text);
        Assert.Empty(Enemies);
        Assert.Equal(IgUnit.Side.Team1, combat.side);

        // Wave 1's spawn brings its first unit on the enemies' first turn, the other on their second; wave 2's
        // spawn brings nothing meanwhile.
        EndTurn(turnStarts);
        EndTurn(turnStarts);
        Assert.Equal(new[] { ("ENM_BanditFat", 1, 0), ("ENM_BanditFat", 1, 1) }, outs.Select(o => (o.statId, o.wave, o.turn)));

        // Wave 1 killed, the next turn begins wave 2: both its units come out together on the enemies' first
        // turn of it, the counter shows 2.
        for (int i = 0; i < 6 && outs.Count == 2; i++)
        {
            FireAtEnemies();
            EndTurn(turnStarts);
        }
        Assert.Equal(new[] { ("ENM_BanditHood", 2), ("ENM_BanditHood", 2) }, outs.Skip(2).Select(o => (o.statId, o.wave)));
        Assert.Equal(outs[2].turn, outs[3].turn);
        Assert.True(outs[2].othersDead);
        Assert.Equal("2", IgCombatUI.i.CounterPanel.text.Text);
        Assert.Equal(2, script.GetSkirmishRounds());
        Assert.Equal(IgSkirmishState.None, waves.GetSkirmishState());

        // The last wave killed: the skirmish is won.
        for (int i = 0; i < 6 && Enemies.Any(u => u.alive); i++)
        {
            FireAtEnemies();
            if (Enemies.Any(u => u.alive))
                EndTurn(turnStarts);
        }
        Assert.Equal(IgSkirmishState.GameWin, waves.GetSkirmishState());
        RunUntil(() => game.gameState == IgGameState.VICTORY);
        Assert.Equal(4, outs.Count);
        Assert.Equal(2, script.GetSkirmishRounds());

        // The end screen shows the victory; its back leaves the battle for the main menu.
        IgMissionEndMenu end = IgCombatUI.i.missionEndMenu;
        RunUntil(() => !string.IsNullOrEmpty(end.mission_name.Text), 600);
        Assert.Equal(Text(new IgLocalizationTag("GUI_ME_VICTORY")), end.title.Text);
        Assert.True(end.victory_elements.gameObject.activeSelf);
        BackUntilLeft(end);
        RunUntil(() => GameScenes.MainMenuShown, 900);
        NoExceptions();
    }

    [Fact]
    public void TheEndlessVariantRunsTheEndlessWavesWithEverySpawnFromTheFirstWave()
    {
        StartGame();
        LoadMission("mex_skirmish_1", "INFINITY");
        RunUntil(() => Application.loadedLevelName == GameScenes.SkirmishScene && IgSingletonMonoBehaviour<IgGame>.isInstantiated);
        var turnStarts = new List<IgUnit.Side>();
        game.TurnStartEvent += turnStarts.Add;
        RunUntil(() => game.gameState == IgGameState.COMBAT && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled && game.IsIdle(false, false));
        IgSkirmishScript script = (IgSkirmishScript)UnityEngine.Object.FindObjectOfType(typeof(IgSkirmishScript));
        Assert.Equal(IgStats.MissionMode.SkirmishEndless, script.GetMode());

        // Wave 1 takes both spawns: on the enemies' first turn the first wave's unit and the second's come out.
        EndTurn(turnStarts);
        Assert.Equal(1, script.GetWaveManager().GetWave().GetNumber());
        Assert.Equal(new[] { "ENM_BanditFat", "ENM_BanditHood", "ENM_BanditHood" }, Enemies.Select(u => u.statId).OrderBy(id => id));
    }
}
