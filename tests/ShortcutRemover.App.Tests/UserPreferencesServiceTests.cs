/*
 * Tests the preferences store on a file in a temporary folder. Saved values come back normalized
 * through a fresh instance. A corrupt primary file is moved aside and the backup is used. Invalid
 * saves throw.
 */
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Tests;

public sealed class UserPreferencesServiceTests
{
    [Fact]
    public void LanguageAndThemeAreSavedAndLoaded()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("preferences.json");
        var preferences = new UserPreferencesService(path);

        preferences.SaveLanguage("zh-cn");
        preferences.SaveTheme("Dark");

        var reloaded = new UserPreferencesService(path);
        // "zh-cn" comes back as "zh-CN" and "Dark" comes back as "dark".
        Assert.Equal("zh-CN", reloaded.LoadLanguage());
        Assert.Equal("dark", reloaded.LoadTheme());
    }

    [Fact]
    public void CorruptPrimaryIsMovedAsideAndBackupIsUsed()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("preferences.json");
        new UserPreferencesService(path).SaveLanguage("fr");
        File.WriteAllText(path, "{ not json");

        // Load falls back to the backup from the earlier save and renames the bad file to a
        // corrupt-* name. It then rewrites the primary with "fr".
        Assert.Equal("fr", new UserPreferencesService(path).LoadLanguage());
        Assert.Single(Directory.GetFiles(folder.Path, "preferences.json.corrupt-*"));
        Assert.Contains("\"fr\"", File.ReadAllText(path));
    }

    [Fact]
    public void ScanningWithoutConsentAndUnknownThemesAreRefused()
    {
        using var folder = new TempFolder();
        var preferences = new UserPreferencesService(folder.Combine("preferences.json"));

        // Enabling the scan without consent throws, and afterwards the setting still reads false.
        Assert.Throws<InvalidOperationException>(() => preferences.SaveRemovableDriveScanEnabled(true, consentAcknowledged: false));
        Assert.Throws<ArgumentException>(() => preferences.SaveTheme("blue"));
        Assert.False(preferences.LoadRemovableDriveScanEnabled());
    }
}
