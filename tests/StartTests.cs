using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// The start as host/ runs it (GameScenes in host/Scenes.cs): IgStartGame in the first scene, then the main
/// menu scene that the game loads, until the main menu's logic has started and dismissed the loading screen.
/// </summary>
public class StartTests : GameDriver
{
    [Fact]
    public void TheStartRunsFromIgStartGameToTheMainMenuAndASecondStartFindsTheProfileAndOptionsSaved()
    {
        int frames = GameScenes.Run(600);

        Assert.Empty(exceptions);
        Assert.True(frames < 600, "the run did not end by itself");
        // The main menu scene was loaded and its logic started on the main screen.
        Assert.Equal(GameScenes.MainMenuScene, Application.loadedLevelName);
        Assert.True(GameScenes.MainMenuShown);
        Assert.Equal(IgMainMenu_Logic.SCREEN.MAIN, IgSingletonMonoBehaviour<IgMainMenu_Logic>.i.state);
        // The language of the system (English) was loaded from the game's data.
        Assert.Equal("ENGLISH", IgSingletonClassic<IgLocalization>.i.currentLanguage);
        Assert.Equal("ENGLISH", IgSingletonClassic<IgGameOptions>.i.language);
        Assert.Equal("Yes", IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_DIALOG_YES));
        // A new profile was made (none was saved before) and saved when the game quit.
        Assert.Equal(-1, IgSingletonClassic<IgPlayerProfile>.i.bundleVersionAtStart);
        Assert.False(string.IsNullOrEmpty(PlayerPrefs.GetString(IgPlayerProfile.PREFS_KEY)));
        Assert.True(File.Exists(System.IO.Path.Combine(dir, "PlayerPrefs.json")));
        // The game saves its options from the options menu; a changed volume saved as that menu does.
        IgSingletonClassic<IgGameOptions>.i.musicVolume = 3;
        IgSingletonClassic<IgGameOptions>.i.Save();

        // A second start on the same data folder loads that profile.
        DataWorld.Restart();
        GameScenes.Run(600);

        Assert.Empty(exceptions);
        Assert.True(GameScenes.MainMenuShown);
        Assert.Equal(IgApp.bundleVersionNumber, IgSingletonClassic<IgPlayerProfile>.i.bundleVersionAtStart);
        Assert.Equal(3, IgSingletonClassic<IgGameOptions>.i.musicVolume);
    }
}
