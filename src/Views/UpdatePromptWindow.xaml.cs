/*
 * Prompts the user about an update that has already been downloaded. It shows the version and any
 * release notes, then applies the update and restarts, closes until later, or records this version
 * as skipped in the saved settings.
 */
using System.Windows;
using Tordedex.Services;

namespace Tordedex.Views;

public partial class UpdatePromptWindow : Window
{
    private readonly UpdateService _updateService;
    private readonly SettingsService _settings;
    private readonly string _version;

    public UpdatePromptWindow(UpdateService updateService, SettingsService settings, PendingUpdate pending)
    {
        InitializeComponent();
        _updateService = updateService;
        _settings = settings;
        _version = pending.Version;

        VersionText.Text = $"Version {pending.Version} has been downloaded.";

        // The notes header and text stay hidden unless the notes contain non-whitespace content.
        if (!string.IsNullOrWhiteSpace(pending.NotesMarkdown))
        {
            NotesText.Text = pending.NotesMarkdown.Trim();
            NotesHeader.Visibility = Visibility.Visible;
            NotesContainer.Visibility = Visibility.Visible;
        }
    }

    private void OnRestartClick(object sender, RoutedEventArgs e)
    {
        _updateService.ApplyUpdateAndRestart();
        Close();
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        // Saving straight away writes the skipped version to storage at once, not only in memory.
        _settings.SkippedUpdateVersion = _version;
        _settings.Save();
        Close();
    }
}
