using Serilog;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;

namespace Tordedex.Services;

/// <summary>
/// Snapshot of an update that has been downloaded and is waiting for the user's next
/// quit / restart. Used by the tray UI to display "{Version} will install on quit" so
/// the download isn't silent.
/// </summary>
public record PendingUpdate(string Version, string NotesMarkdown);

/// <summary>
/// Minimal wrapper around Velopack's UpdateManager for auto-updates.
///
/// Flow: first check runs 1 min after launch, then every 6 hours. When an update is
/// available, downloads it in the background and keeps it for the next restart.
/// Once the download completes, the OnUpdateReady event fires so the UI can show
/// "Ready" status.
/// </summary>
public class UpdateService
{
    private readonly string _updateUrl;
    private readonly Timer _checkTimer;
    private UpdateManager? _manager;
    private UpdateInfo? _pendingUpdate;

    /// <summary>
    /// Fires when a new update has been downloaded and is ready to apply on restart.
    /// Tray UI subscribes to render the "{Version} will install when Tordedex quits" status.
    /// </summary>
    public event Action<PendingUpdate>? OnUpdateReady;

    /// <summary>True once an update has been downloaded and is waiting for the next exit.</summary>
    public bool HasPendingUpdate => _pendingUpdate != null;

    /// <summary>Snapshot of the pending update, or null if none.</summary>
    public PendingUpdate? Pending => _pendingUpdate is null
        ? null
        : new PendingUpdate(_pendingUpdate.TargetFullRelease.Version.ToString(),
                            _pendingUpdate.TargetFullRelease.NotesMarkdown);

    public UpdateService(string updateUrl)
    {
        _updateUrl = updateUrl;
        // The timer callback discards the task, so an exception escaping CheckAsync would go
        // unobserved; CheckAsync catches everything itself. Ticks can overlap only if a check runs
        // past six hours.
        _checkTimer = new Timer(_ => _ = CheckAsync(), null,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromHours(6));
    }

    public async Task CheckAsync()
    {
        try
        {
            // Created lazily so construction never fails outside a Velopack install; later checks
            // reuse the same manager, which ApplyUpdateAndRestart also needs.
            _manager ??= new UpdateManager(_updateUrl);
            var newVersion = await _manager.CheckForUpdatesAsync();
            if (newVersion == null)
            {
                Log.Debug("[UPDATE] No updates available");
                return;
            }

            var versionText = newVersion.TargetFullRelease.Version.ToString();
            Log.Information("[UPDATE] Downloading {Version}", versionText);
            // The pending update is recorded only after the download completes, so a failed
            // download leaves no half-ready state visible to the UI.
            await _manager.DownloadUpdatesAsync(newVersion);

            // A later check that finds a newer release replaces this, so restart applies the most
            // recent download.
            _pendingUpdate = newVersion;
            Log.Information("[UPDATE] {Version} ready to apply on restart", versionText);
            // Raised on the timer's thread pool thread, so WPF subscribers must marshal to the
            // dispatcher before touching UI.
            OnUpdateReady?.Invoke(new PendingUpdate(versionText, newVersion.TargetFullRelease.NotesMarkdown));
        }
        catch (NotInstalledException)
        {
            // Fires in debug / dev runs where Update.exe doesn't exist. Expected.
            Log.Debug("[UPDATE] Skipped — app not installed via Velopack (dev run)");
        }
        catch (Exception ex)
        {
            // Network or feed errors are swallowed here; the next timer tick retries.
            Log.Warning(ex, "[UPDATE] Check failed");
        }
    }

    /// <summary>
    /// Applies the pending update and restarts the app. Call this after the user has had
    /// a chance to finish talking.
    /// </summary>
    public void ApplyUpdateAndRestart()
    {
        // Both are null until a check has finished downloading, so calling this early is a logged
        // no-op.
        if (_manager == null || _pendingUpdate == null)
        {
            Log.Debug("[UPDATE] ApplyUpdateAndRestart: no pending update");
            return;
        }

        try
        {
            Log.Information("[UPDATE] Applying {Version} and restarting", Pending?.Version);
            // On success this exits the process, so code after the call only runs when applying
            // throws.
            _manager.ApplyUpdatesAndRestart(_pendingUpdate);
        }
        catch (Exception ex)
        {
            // If the update can't be applied, we don't want to lose the user's session.
            // Log and return.
            Log.Warning(ex, "[UPDATE] Apply failed");
        }
    }
}
