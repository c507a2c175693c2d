/*
 * Writes settings that MakeSettings encrypted into the settings resource file, reloads them and
 * checks what the string getters return, then deletes the file and reloads once more.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void AppSettingsMadeByMakeSettingsAreReadBackFromTheSettingsResource()
    {
        DataWorld.Fresh();
        string file = Path.Combine(AppContext.BaseDirectory, "Resources", IgAppSettings.SettingsAsset + ".txt");
        var table = new Hashtable { { "gameDataUpdateURL", "http://updates.example/data" }, { "retries", 3.0 } };
        string made = IgAppSettings.MakeSettings(table);
        // Encrypted: the values are not there in plain text.
        Assert.DoesNotContain("updates.example", made);
        try
        {
            File.WriteAllText(file, made);
            IgAppSettings.ReloadSettings();
            Assert.Equal("http://updates.example/data", IgAppSettings.GetSettingsString("gameDataUpdateURL"));
            Assert.True(IgAppSettings.CheckSettingsString("gameDataUpdateURL"));
            Assert.False(IgAppSettings.CheckSettingsString("retries"));   // not a string
            // A key that the table never had reads as null.
            Assert.Null(IgAppSettings.GetSettingsString("androidAPIKey"));
        }
        finally
        {
            // Runs even when an assertion fails, so the written file never outlasts the test, and
            // the reload leaves the settings as read without it.
            File.Delete(file);
            IgAppSettings.ReloadSettings();
        }
    }
}
