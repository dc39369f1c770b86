namespace Tordedex.Helpers;

/// <summary>
/// Reads the build-time configuration baked into the executable, falling back
/// to the values in the .env file (see <see cref="DevEnvLoader"/>).
/// </summary>
public static class BakedConfig
{
    /// <summary>
    /// Each setting prefers the baked value and reads the .env file only when the baked value is
    /// null.
    /// </summary>
    public static string? ApiKey => _apiKey ?? DevEnvLoader.Get("TORDEDEX_API_KEY");
    public static string? AppToken => _appToken ?? DevEnvLoader.Get("TORDEDEX_APP_TOKEN");
    public static string? GA4MeasurementId => _ga4MeasurementId ?? DevEnvLoader.Get("GA4_MEASUREMENT_ID");
    public static string? GA4ApiSecret => _ga4ApiSecret ?? DevEnvLoader.Get("GA4_API_SECRET");
    public static string? UpdateUrl => _updateUrl ?? DevEnvLoader.Get("UPDATE_URL");
    /// <summary>
    /// Unlike the other settings, this always resolves to a value, ending at "direct".
    /// </summary>
    public static string DistributionChannel => _distributionChannel ?? DevEnvLoader.Get("DISTRIBUTION_CHANNEL") ?? "direct";

    /// <summary>
    /// The proxy base URL the desktop app sends requests to. Resolution order:
    /// baked <see cref="_proxyUrl"/> → .env PROXY_URL for local overrides
    /// (for example "http://localhost:8787" for local dev) → the hosted default.
    /// </summary>
    public static string ProxyUrl => _proxyUrl ?? DevEnvLoader.Get("PROXY_URL") ?? DefaultProxyUrl;

    /// <summary>
    /// Used only when neither the baked value nor .env PROXY_URL is set.
    /// </summary>
    public const string DefaultProxyUrl = "https://api.voiceproxy.example";

    private static readonly string? _apiKey = null;

    // Null so .env PROXY_URL can point local dev at a proxy; releases fall to DefaultProxyUrl.
    private static readonly string? _proxyUrl = null;
    /// <summary>
    /// Because this is non-null, the .env TORDEDEX_APP_TOKEN entry is never consulted while it
    /// stays set.
    /// </summary>
    private static readonly string? _appToken = "YOUR_APP_TOKEN";       // populated by build.ps1 from .env
    private static readonly string? _ga4MeasurementId = null;  // populated by build.ps1 from .env
    private static readonly string? _ga4ApiSecret = null;       // populated by build.ps1 from .env
    private static readonly string? _updateUrl = "https://api.voiceproxy.example/releases/windows";   // populated by build.ps1 from .env
    private static readonly string? _distributionChannel = "direct";              // populated by build.ps1 from .env
}
