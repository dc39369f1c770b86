/*
 * Backs the purchase window. The constructor reads the tier and any active promo from
 * LicenseManager to build the status text, the price label and a once-per-second promo countdown.
 * Commands activate a license key, list this license's devices and deactivate one, all through
 * LicenseManager. These use the optional HttpClient, proxy URL and device id, so if any of them is
 * missing those commands do nothing or only show a message. Dispose stops the countdown timer.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordedex.Services;
using Tordedex.Views;

namespace Tordedex.ViewModels;

public partial class PurchaseViewModel : ObservableObject, IDisposable
{
    private readonly LicenseManager _license;
    private readonly HttpClient? _http;
    private readonly string? _proxyUrl;
    private readonly string? _deviceId;
    private System.Windows.Threading.DispatcherTimer? _countdownTimer;

    [ObservableProperty] private bool _showLicenseField;
    [ObservableProperty] private bool _isActivated;

    /// <summary>
    /// Promo and HasPromo read the license on each access and raise no change notification, so a
    /// binding only sees their value at load time.
    /// </summary>
    public PromoInfo? Promo => _license.ActivePromo;
    public bool HasPromo => _license.ActivePromo is not null;

    [ObservableProperty] private string _licenseKey = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _currentTier = "";
    [ObservableProperty] private string _stateText = "";
    [ObservableProperty] private string _stateColorKey = "accent";
    [ObservableProperty] private string _promoCountdownText = "";
    [ObservableProperty] private string _upgradeCtaText = "Upgrade — $48 / year";

    public ObservableCollection<RemoteDevice> Devices { get; } = new();

    public PurchaseViewModel(LicenseManager license, HttpClient? licenseHttp = null, string? proxyUrl = null, string? deviceId = null)
    {
        _license = license;
        _http = licenseHttp;
        _proxyUrl = proxyUrl;
        _deviceId = deviceId;
        // The tier, state text and price label are computed only here and, for the first two,
        // again after Activate; nothing else refreshes them.
        CurrentTier = license.CurrentTier.ToString();
        RefreshStateText();
        RefreshUpgradeCta();
        StartCountdown();
    }

    private void RefreshStateText()
    {
        switch (_license.CurrentTier)
        {
            case LicenseTier.Expired:
                StateText = "Trial ended";
                StateColorKey = "error";
                break;
            case LicenseTier.Trial:
                // A trial with no Info, or with zero days left, shows plain "Pro Trial". For
                // example, 1 day shows "1 day left" and 3 days shows "3 days left".
                var days = _license.Info?.TrialDaysRemaining ?? 0;
                StateText = days > 0
                    ? $"Pro Trial — {days} day{(days == 1 ? "" : "s")} left"
                    : "Pro Trial";
                StateColorKey = "accent";
                break;
            case LicenseTier.Free:
                StateText = "You're on the Free plan";
                StateColorKey = "accent";
                break;
            case LicenseTier.Pro:
                StateText = "Pro";
                StateColorKey = "success";
                break;
            case LicenseTier.Local:
                StateText = "Local";
                StateColorKey = "success";
                break;
        }
    }

    private void RefreshUpgradeCta()
    {
        decimal basePrice = 48m;
        var promo = _license.ActivePromo;
        // For example, 25 percent off gives 48 × 75 / 100 = 36, so the label reads "$36 / year
        // (save 25%)". A zero or negative PercentOff falls back to the base price.
        if (promo is not null && promo.PercentOff > 0)
        {
            decimal discounted = Math.Round(basePrice * (100 - promo.PercentOff) / 100m, 2);
            UpgradeCtaText = $"Upgrade — ${discounted} / year (save {promo.PercentOff}%)";
        }
        else
        {
            UpgradeCtaText = $"Upgrade — ${basePrice} / year";
        }
    }

    private void StartCountdown()
    {
        var promo = _license.ActivePromo;
        if (promo is null) return;

        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdownTimer.Tick += (_, _) => TickCountdown();
        // Ticking once immediately fills the text before the first one-second interval passes.
        TickCountdown();
        _countdownTimer.Start();
    }

    private void TickCountdown()
    {
        var promo = _license.ActivePromo;
        // If the promo disappears while the timer runs, each tick returns early and the timer
        // keeps running.
        if (promo is null) return;
        var remaining = promo.ExpiresAtUtc - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            PromoCountdownText = "Expired";
            _countdownTimer?.Stop();
            return;
        }

        // For example, 1 day 3 hours gives "1d 3h", 2:05:07 left gives "2:05:07", and 4 minutes 9
        // seconds gives "4:09".
        if (remaining.TotalDays >= 1)
            PromoCountdownText = $"Expires in {(int)remaining.TotalDays}d {remaining.Hours}h";
        else if (remaining.TotalHours >= 1)
            PromoCountdownText = $"Expires in {(int)remaining.TotalHours}:{remaining.Minutes:D2}:{remaining.Seconds:D2}";
        else
            PromoCountdownText = $"Expires in {remaining.Minutes}:{remaining.Seconds:D2}";
    }

    [RelayCommand]
    private void BuyOnWeb()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://store.example/pricing",
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void ToggleLicenseField()
    {
        ShowLicenseField = !ShowLicenseField;
    }

    /// <summary>
    /// The toolkit generates an async command from this method. Success is judged by the tier
    /// becoming Pro after the call, not by any return value.
    /// </summary>
    [RelayCommand]
    private async Task Activate()
    {
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            StatusMessage = "Enter a license key";
            return;
        }
        if (_http is null || _proxyUrl is null || _deviceId is null)
        {
            StatusMessage = "Not connected to license server";
            return;
        }

        StatusMessage = "Activating...";

        try
        {
            await _license.ActivateLicenseAsync(_http, _proxyUrl, _deviceId, LicenseKey);

            CurrentTier = _license.CurrentTier.ToString();
            RefreshStateText();

            if (_license.CurrentTier == LicenseTier.Pro)
            {
                IsActivated = true;
                StatusMessage = "";
            }
            else
            {
                // IsActivated stays false here, and the tier text already shows the result from
                // the server.
                StatusMessage = "Activation failed — check your license key";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RefreshDevices()
    {
        if (_http is null || _proxyUrl is null) return;
        try
        {
            if (_deviceId is null) return;
            var list = await _license.FetchDevicesAsync(_http, _proxyUrl, _deviceId);
            // The list is cleared only after the fetch succeeds, so a failed fetch keeps the old
            // entries.
            Devices.Clear();
            foreach (var d in list) Devices.Add(d);
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeactivateDevice(RemoteDevice? d)
    {
        if (d is null || _http is null || _proxyUrl is null) return;
        try
        {
            // This uses the chosen device's id, not this machine's, so _deviceId is not required.
            // The row is removed only when the server reports success.
            var ok = await _license.DeactivateDeviceAsync(_http, _proxyUrl, d.DeviceId);
            if (ok) Devices.Remove(d);
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ContinueWithFree()
    {
        // If no PurchaseWindow is open, nothing happens.
        var win = Application.Current.Windows.OfType<PurchaseWindow>().FirstOrDefault();
        win?.Close();
    }

    public void Dispose()
    {
        _countdownTimer?.Stop();
        // The Tick handler stays attached, but the stopped timer fires no more ticks.
        _countdownTimer = null;
    }
}
