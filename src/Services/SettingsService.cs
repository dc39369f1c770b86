/*
 * Keeps user preferences in settings.json under a base folder, loading the file once in the
 * constructor into a SettingsData object whose fields are all nullable. Each public property
 * returns a built-in default while its field is null and writes straight into that object; nothing
 * reaches disk until Save is called. LocalFormattingMode is not stored itself but is read from and
 * written to two underlying flags. A one-time migration runs right after loading and saves at
 * once, so constructing the service can create the file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tordedex.Services;

public enum LocalFormattingMode { Off, Fast, Enhanced }

public class SettingsService
{
    private readonly string _filePath;
    /// <summary>
    /// Shared by every property accessor; setters change only this in-memory copy.
    /// </summary>
    private SettingsData _data;

    public SettingsService(string baseDir)
    {
        _filePath = Path.Combine(baseDir, "settings.json");
        _data = Load();
        // Must run after Load, because it reads the migration flag from the loaded data.
        MigrateOutputLanguageIfNeeded();
    }

    public SettingsService() : this(Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".tordedex"))
    {
    }

    /// <summary>
    /// Defaults are applied on read only, so a value that was never set is saved back as unset
    /// rather than as its default.
    /// </summary>
    public string HotkeyKey { get => _data.HotkeyKey ?? "Space"; set => _data.HotkeyKey = value; }
    public string HotkeyModifiers { get => _data.HotkeyModifiers ?? "Alt"; set => _data.HotkeyModifiers = value; }
    public string Language { get => _data.Language ?? "auto"; set => _data.Language = value; }
    public string OutputLanguage { get => _data.OutputLanguage ?? "auto"; set => _data.OutputLanguage = value; }
    public bool LlmFormattingEnabled { get => _data.LlmFormattingEnabled ?? true; set => _data.LlmFormattingEnabled = value; }
    public bool StartOnLogin { get => _data.StartOnLogin ?? true; set => _data.StartOnLogin = value; }
    public bool ChirpSoundEnabled { get => _data.ChirpSoundEnabled ?? true; set => _data.ChirpSoundEnabled = value; }
    public int AudioRetentionDays { get => _data.AudioRetentionDays ?? 7; set => _data.AudioRetentionDays = value; }
    public string Theme { get => _data.Theme ?? "System"; set => _data.Theme = value; }
    public string AccentColor { get => _data.AccentColor ?? "Copper"; set => _data.AccentColor = value; }
    public bool OnboardingComplete { get => _data.OnboardingComplete ?? false; set => _data.OnboardingComplete = value; }
    /// <summary>
    /// Null means no device has been chosen; no default is substituted.
    /// </summary>
    public string? AudioInputDeviceId { get => _data.AudioInputDeviceId; set => _data.AudioInputDeviceId = value; }
    public bool HoldToTalkEnabled { get => _data.HoldToTalkEnabled ?? false; set => _data.HoldToTalkEnabled = value; }
    public string HoldToTalkKey { get => _data.HoldToTalkKey ?? "RightControl"; set => _data.HoldToTalkKey = value; }
    public string TranscriptionMode { get => _data.TranscriptionMode ?? "cloud"; set => _data.TranscriptionMode = value; }
    public string Model { get => _data.Model ?? "whisper-large-v3-turbo"; set => _data.Model = value; }
    public bool LocalFallbackEnabled { get => _data.LocalFallbackEnabled ?? false; set => _data.LocalFallbackEnabled = value; }
    public bool LocalEnhancedEnabled { get => _data.LocalEnhancedEnabled ?? true; set => _data.LocalEnhancedEnabled = value; }
    public string LocalWhisperModel { get => _data.LocalWhisperModel ?? "base"; set => _data.LocalWhisperModel = value; }
    // V2 transcription engine. Defaults to true.
    public bool LocalEngineV2Enabled { get => _data.LocalEngineV2Enabled ?? true; set => _data.LocalEngineV2Enabled = value; }
    // Fast formatter toggle. Defaults to true — new installs and existing
    // users with the setting unset both get the fast local formatter.
    public bool FastFormatterEnabled
    {
        get => _data.FastFormatterEnabled ?? true;
        set => _data.FastFormatterEnabled = value;
    }
    public LocalFormattingMode LocalFormattingMode
    {
        get
        {
            // Fast wins when both flags are true, which is the case on a fresh install where both
            // are unset and both read as true.
            if (FastFormatterEnabled) return LocalFormattingMode.Fast;
            if (LocalEnhancedEnabled) return LocalFormattingMode.Enhanced;
            return LocalFormattingMode.Off;
        }
        set
        {
            // An undefined enum value matches no case and leaves both flags unchanged.
            switch (value)
            {
                case LocalFormattingMode.Off:
                    FastFormatterEnabled = false;
                    LocalEnhancedEnabled = false;
                    break;
                case LocalFormattingMode.Fast:
                    FastFormatterEnabled = true;
                    LocalEnhancedEnabled = false;
                    break;
                case LocalFormattingMode.Enhanced:
                    FastFormatterEnabled = false;
                    LocalEnhancedEnabled = true;
                    break;
            }
        }
    }
    public bool VisualFeedbackEnabled { get => _data.VisualFeedbackEnabled ?? true; set => _data.VisualFeedbackEnabled = value; }
    /// <summary>
    /// Null means no position has been stored yet.
    /// </summary>
    public double? PillPositionX { get => _data.PillPositionX; set => _data.PillPositionX = value; }
    public double? PillPositionY { get => _data.PillPositionY; set => _data.PillPositionY = value; }
    public bool MicrophoneError { get => _data.MicrophoneError ?? false; set => _data.MicrophoneError = value; }
    public string? SkippedUpdateVersion { get => _data.SkippedUpdateVersion; set => _data.SkippedUpdateVersion = value; }
    public string? LastQuotaWarningWeek { get => _data.LastQuotaWarningWeek; set => _data.LastQuotaWarningWeek = value; }

    public void Save()
    {
        var dir = Path.GetDirectoryName(_filePath)!;
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        // Serializes through the SettingsJsonContext serializer context.
        var json = JsonSerializer.Serialize(_data, SettingsJsonContext.Default.SettingsData);
        // Overwrites the whole file with the current in-memory values.
        File.WriteAllText(_filePath, json);
    }

    private SettingsData Load()
    {
        if (!File.Exists(_filePath))
            return new SettingsData();
        var json = File.ReadAllText(_filePath);
        // A missing file or a literal JSON null gives all-default settings; malformed JSON throws,
        // which makes the constructor fail.
        return JsonSerializer.Deserialize(json, SettingsJsonContext.Default.SettingsData) ?? new SettingsData();
    }

    private void MigrateOutputLanguageIfNeeded()
    {
        // Runs until the flag is true: the first launch, even with no settings file, resets both
        // language settings to "auto" and writes the file, and later launches return here.
        if (_data.OutputLanguageMigratedV1 == true) return;
        _data.OutputLanguage = "auto";
        _data.Language = "auto";
        _data.OutputLanguageMigratedV1 = true;
        Save();
    }
}

/// <summary>
/// Every field is nullable so that a key missing from the JSON stays null, which lets
/// SettingsService tell an unset value from one the user chose.
/// </summary>
internal class SettingsData
{
    public string? HotkeyKey { get; set; }
    public string? HotkeyModifiers { get; set; }
    public string? Language { get; set; }
    public string? OutputLanguage { get; set; }
    /// <summary>
    /// Marker read and set only by MigrateOutputLanguageIfNeeded; SettingsService exposes no public
    /// property for it.
    /// </summary>
    public bool? OutputLanguageMigratedV1 { get; set; }
    public bool? LlmFormattingEnabled { get; set; }
    public bool? StartOnLogin { get; set; }
    public bool? ChirpSoundEnabled { get; set; }
    public int? AudioRetentionDays { get; set; }
    public string? Theme { get; set; }
    public string? AccentColor { get; set; }
    public bool? OnboardingComplete { get; set; }
    public string? AudioInputDeviceId { get; set; }
    public bool? HoldToTalkEnabled { get; set; }
    public string? HoldToTalkKey { get; set; }
    public string? TranscriptionMode { get; set; }
    public string? Model { get; set; }
    public bool? LocalFallbackEnabled { get; set; }
    public bool? LocalEnhancedEnabled { get; set; }
    public string? LocalWhisperModel { get; set; }
    public bool? LocalEngineV2Enabled { get; set; }
    public bool? FastFormatterEnabled { get; set; }
    public bool? VisualFeedbackEnabled { get; set; }
    public double? PillPositionX { get; set; }
    public double? PillPositionY { get; set; }
    public bool? MicrophoneError { get; set; }
    public string? SkippedUpdateVersion { get; set; }
    public string? LastQuotaWarningWeek { get; set; }
}
