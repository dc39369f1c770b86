/*
 * Checks how SettingsService persists to settings.json in a temporary home: defaults on a fresh
 * install, values surviving Save, a one-time reset of the language settings for older files, and
 * how LocalFormattingMode maps onto its two flags. Reading back always uses a new SettingsService
 * on the same folder, so the asserts check what reached disk.
 */
using Tordedex.Services;
using Xunit;

namespace Tordedex.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void FreshInstall_GivesDefaults_AndWritesMigratedFile()
    {
        using var home = new TempHome();
        var s = new SettingsService(home.Dir);

        Assert.Equal(("Space", "Alt", "auto", "auto"), (s.HotkeyKey, s.HotkeyModifiers, s.Language, s.OutputLanguage));
        Assert.Equal(("cloud", 7, false), (s.TranscriptionMode, s.AudioRetentionDays, s.OnboardingComplete));
        Assert.Null(s.PillPositionX);
        // Both formatter flags default to true; Fast wins.
        Assert.True(s.FastFormatterEnabled && s.LocalEnhancedEnabled);
        Assert.Equal(LocalFormattingMode.Fast, s.LocalFormattingMode);
        // Even a fresh install writes the file with the migration marked done, so a later start
        // does not reset the languages again.
        Assert.Contains("\"OutputLanguageMigratedV1\":true", File.ReadAllText(Path.Combine(home.Dir, "settings.json")));
    }

    [Fact]
    public void SaveThenLoad_KeepsValues_IncludingExplicitFalseAndZero()
    {
        using var home = new TempHome();
        // false and 0 are included so explicit values are shown to survive the round trip instead
        // of coming back as defaults.
        var s = new SettingsService(home.Dir)
        {
            HotkeyKey = "F9", Language = "de", OutputLanguage = "en", StartOnLogin = false,
            AudioRetentionDays = 0, TranscriptionMode = "local", PillPositionX = 12.5, SkippedUpdateVersion = "2.0.1",
        };
        s.Save();

        var r = new SettingsService(home.Dir);
        Assert.Equal(("F9", "de", "en", false), (r.HotkeyKey, r.Language, r.OutputLanguage, r.StartOnLogin));
        Assert.Equal((0, "local", 12.5, "2.0.1"), (r.AudioRetentionDays, r.TranscriptionMode, r.PillPositionX, r.SkippedUpdateVersion));
    }

    [Fact]
    public void OutputLanguageMigration_ResetsLanguagesOnce()
    {
        using var home = new TempHome();
        // A file without the migration marker: both languages go back to auto while HotkeyKey is
        // kept.
        File.WriteAllText(Path.Combine(home.Dir, "settings.json"),
            """{"Language":"de","OutputLanguage":"fr","HotkeyKey":"F9"}""");

        var s = new SettingsService(home.Dir);
        Assert.Equal(("auto", "auto", "F9"), (s.Language, s.OutputLanguage, s.HotkeyKey));

        // After migration a newly chosen language survives a reload, so the reset happens once.
        s.Language = "de";
        s.Save();
        Assert.Equal("de", new SettingsService(home.Dir).Language);
    }

    [Theory]
    [InlineData(LocalFormattingMode.Off, false, false)]
    [InlineData(LocalFormattingMode.Fast, true, false)]
    [InlineData(LocalFormattingMode.Enhanced, false, true)]
    public void LocalFormattingMode_MapsToFlags_AndBack(LocalFormattingMode mode, bool fast, bool enhanced)
    {
        using var home = new TempHome();
        // Off clears both flags; reading back derives the same mode from them.
        var s = new SettingsService(home.Dir) { LocalFormattingMode = mode };
        s.Save();

        var r = new SettingsService(home.Dir);
        Assert.Equal((fast, enhanced), (r.FastFormatterEnabled, r.LocalEnhancedEnabled));
        Assert.Equal(mode, r.LocalFormattingMode);
    }
}
