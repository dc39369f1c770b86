using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordedex.Core;
using Tordedex.Services;

namespace Tordedex.ViewModels;

/// <summary>
/// Backs the History window: every stored transcription, newest first, with copy, retry and
/// delete per entry. The list is a snapshot of <see cref="HistoryService.Entries"/>, rebuilt by
/// <see cref="Refresh"/> after each change made here.
/// </summary>
public partial class HistoryViewModel : ObservableObject
{
    private readonly HistoryService _history;
    private readonly RecordingController _controller;

    public ObservableCollection<HistoryEntry> Entries { get; } = new();

    public HistoryViewModel(HistoryService history, RecordingController controller)
    {
        _history = history;
        _controller = controller;
        Refresh();
    }

    /// <summary>
    /// Hex colour of a status dot. Pure strings, so HistoryStatusColorConverter does the WPF
    /// part; an unknown value gets the same grey the converter uses for a non-status.
    /// </summary>
    public static string StatusColor(HistoryStatus status) => status switch
    {
        HistoryStatus.Success => "#4CAF50",
        HistoryStatus.NoSpeech => "#E0A030",
        HistoryStatus.Failed => "#E5484D",
        _ => "#808080",
    };

    /// <summary>Rebuilds the list from the service, newest first.</summary>
    public void Refresh()
    {
        Entries.Clear();
        foreach (var entry in _history.Entries.OrderByDescending(e => e.Timestamp))
            Entries.Add(entry);
    }

    [RelayCommand]
    private void Copy(HistoryEntry? entry)
    {
        if (entry is null || string.IsNullOrEmpty(entry.Text)) return;
        // The clipboard can be held open by another process; a busy clipboard is not worth a
        // crash of the window.
        try { System.Windows.Clipboard.SetText(entry.Text); } catch { /* clipboard busy — silent */ }
    }

    [RelayCommand]
    private async Task Retry(HistoryEntry? entry)
    {
        if (entry is null) return;
        await _controller.RetryFromHistoryAsync(entry);
        // The controller replaces the entry in the service (new text and status), so the snapshot
        // is rebuilt to show it.
        Refresh();
    }

    [RelayCommand]
    private void Delete(HistoryEntry? entry)
    {
        if (entry is null) return;
        // Remove also deletes the entry's audio file.
        _history.Remove(entry);
        Entries.Remove(entry);
    }
}
