using System.Linq;
using UnityEngine;
using Xunit;

public class LocalizationTests
{
    [Fact]
    public void TagsGiveTheTextOfTheCurrentLanguageAndSwitchingRelocalizesTheSceneAndIsKeptOverARestart()
    {
        DataWorld.Fresh();
        IgLocalization loc = IgSingletonClassic<IgLocalization>.i;

        // The language list, and the system language (English here) as the first choice.
        Assert.Equal(new[] { "ENGLISH", "RUSSIAN" }, loc.availableLanguages.Select(l => l.id));
        Assert.Equal("ENGLISH", loc.currentLanguage);
        Assert.Equal("Open the chest", loc.GetString(IgLocTag.GUI_OPEN_CHEST));

        // A label of the scene, localized when it starts.
        GameObject label = new GameObject("label");
        TextMesh text = label.AddComponent<TextMesh>();
        label.AddComponent<IgLocalized>().tag = "GUI_OPEN_CHEST";
        EngineLoop.Frame();
        Assert.Equal("Open the chest", text.text);

        // The options' language button switches; the label follows and the options keep the choice.
        Assert.True(loc.SwitchLanguage("RUSSIAN"));
        Assert.Equal("Открыть сундук", loc.GetString(IgLocTag.GUI_OPEN_CHEST));
        Assert.Equal("Открыть сундук", text.text);
        Assert.Equal("RUSSIAN", IgSingletonClassic<IgGameOptions>.i.language);
        Assert.False(loc.SwitchLanguage("KLINGON"));
        Assert.Equal("RUSSIAN", loc.currentLanguage);

        // Leaving the options menu saves them; the next start comes up in that language.
        IgSingletonClassic<IgGameOptions>.i.Save();
        DataWorld.Restart();
        Assert.Equal("RUSSIAN", IgSingletonClassic<IgLocalization>.i.currentLanguage);
        Assert.Equal("Не хватает монет.", IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.MESS_NO_COINS));
    }
}
