using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Tordedex.Core;

namespace Tordedex.Services
{
    /// <summary>
    /// Holds the user's tier, weekly word quota and promo. State comes from one of three places:
    /// the forced-tier env var (read once in the constructor), the "license_cache" entry in secure
    /// storage, or a /trial-status response from the proxy.
    /// </summary>
    public class LicenseManager
    {
        private readonly SettingsService _settings;
        private readonly SecureStorage _storage;

        // Cache grace — how long a previously-known tier is trusted without re-checking
        private static readonly TimeSpan CacheGracePeriod = TimeSpan.FromDays(7);
        /// <summary>
        /// Example: refreshes requested at 0s and 5s run once; a request at 12s runs again.
        /// </summary>
        private static readonly TimeSpan UsageRefreshDebounce = TimeSpan.FromSeconds(10);

        // Env var name used to bypass the proxy check on dev machines
        public const string ForceTierEnvVar = "TORDEDEX_FORCE_TIER";

        // Snapshot read once at construction. nullable — null means "no override".
        private readonly LicenseTier? _forcedTier;

        /// <summary>
        /// Trial is what remains when there is no cache, the cache cannot be read, or its tier name
        /// fails to parse.
        /// </summary>
        public LicenseTier CurrentTier { get; private set; } = LicenseTier.Trial;
        public DateTime LastChecked { get; private set; }
        /// <summary>
        /// WordsLimit is 0 for every non-Free override. EvaluateQuotaWarning ignores limits of 0 or
        /// less, so a 0 never reaches its division.
        /// </summary>
        public int WordsUsedThisWeek { get; set; }
        public int WordsLimit { get; set; }

        /// <summary>Full snapshot from the most recent proxy check. Null until first check completes.</summary>
        public LicenseInfo? Info { get; private set; }

        /// <summary>Populated when the proxy returns a promo block. Null otherwise.</summary>
        public PromoInfo? ActivePromo { get; private set; }

        // Proxy configuration — set once at startup via ConfigureForUsageRefresh
        private HttpClient? _http;
        private string? _proxyUrl;
        private string? _deviceId;
        /// <summary>
        /// MinValue lets the first RefreshUsageAsync call pass the debounce check.
        /// </summary>
        private DateTime _lastUsageRefresh = DateTime.MinValue;

        /// <summary>
        /// Expired is not listed here, so the offline downgrade to Expired also turns off cloud
        /// transcription.
        /// </summary>
        public bool AllowsCloudTranscription =>
            CurrentTier == LicenseTier.Trial || CurrentTier == LicenseTier.Free || CurrentTier == LicenseTier.Pro;

        /// <summary>
        /// Free may transcribe but not translate.
        /// </summary>
        public bool CanTranslate => CurrentTier == LicenseTier.Trial || CurrentTier == LicenseTier.Pro;

        /// <summary>
        /// Which part of a /trial-status response the tier was taken from.
        /// </summary>
        public enum TierSource
        {
            TierField,
            TrialDaysRemaining,
            Default,
        }

        /// <summary>
        /// Resolves the user's tier from a /trial-status response body. Exposed for unit testing.
        /// </summary>
        /// <remarks>
        /// If the <c>tier</c> field is missing, the tier is inferred from the
        /// <c>trialProDaysRemaining</c> integer: more than 0 → trial, otherwise free.
        /// </remarks>
        public static TierSource DecideTierFromTrialStatus(JsonElement root, out string tier)
        {
            // (1) Authoritative field wins.
            if (root.TryGetProperty("tier", out var tierEl) &&
                tierEl.ValueKind == JsonValueKind.String)
            {
                // A present but empty "tier" string falls through to the days-remaining check
                // instead of winning.
                var value = tierEl.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    // The returned string is not checked against LicenseTier. The caller's
                    // TryParse does that.
                    tier = value;
                    return TierSource.TierField;
                }
            }

            // (2) Fallback: infer from the integer days-left field.
            if (root.TryGetProperty("trialProDaysRemaining", out var daysEl) &&
                daysEl.ValueKind == JsonValueKind.Number &&
                daysEl.TryGetInt32(out var days))
            {
                // Example: 3 gives "trial"; 0 or a negative number gives "free". A value that is
                // not an Int32, such as 2.5, skips this branch and lands on the default.
                tier = days > 0 ? "trial" : "free";
                return TierSource.TrialDaysRemaining;
            }

            // (3) Field absent entirely. Default to trial.
            tier = "trial";
            return TierSource.Default;
        }

        public LicenseManager(SettingsService settings, SecureStorage storage)
        {
            _settings = settings;
            _storage = storage;
            // The env var is checked before the cache. While it is set, the cache is never read,
            // and ApplyForcedTier never writes it, so the stored real state survives a forced
            // session.
            _forcedTier = ParseForcedTier();
            if (_forcedTier.HasValue)
            {
                ApplyForcedTier(_forcedTier.Value);
            }
            else
            {
                LoadCachedState();
            }
        }

        /// <summary>
        /// Wires the HTTP client and proxy URL so RefreshUsageAsync can hit /trial-status directly.
        /// Call once at startup; usage refresh is a no-op until configured.
        /// </summary>
        public void ConfigureForUsageRefresh(HttpClient http, string proxyUrl, string deviceId)
        {
            // RefreshUsageAsync stays a no-op until all three values are set and non-empty.
            _http = http;
            _proxyUrl = proxyUrl;
            _deviceId = deviceId;
        }

        /// <summary>
        /// Parses <see cref="ForceTierEnvVar"/> from the environment. Returns the
        /// nullable tier on success, or null if unset / unparseable. Unparseable values
        /// are logged loudly so a typo doesn't silently restore prod behaviour.
        /// </summary>
        private static LicenseTier? ParseForcedTier()
        {
            var raw = Environment.GetEnvironmentVariable(ForceTierEnvVar);
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Enum.TryParse ignores case and also accepts numeric text, which parses by underlying
            // value.
            if (Enum.TryParse(raw, ignoreCase: true, out LicenseTier parsed))
            {
                return parsed;
            }

            Log.Warning(
                "[LICENSE-DEV] {Var}={Val} is not a valid LicenseTier — ignoring",
                ForceTierEnvVar, raw);
            return null;
        }

        /// <summary>
        /// Constructs a synthetic LicenseInfo for a given tier. Used by the forced-tier
        /// launch and by ApplyDevTierOverride.
        /// </summary>
        public static LicenseInfo SynthesiseInfoForTier(LicenseTier tier)
        {
            // Only Trial gets days: 7. Only Pro gets a monthly billing period starting now.
            var trialDays = tier == LicenseTier.Trial ? 7 : 0;
            var billing = tier == LicenseTier.Pro ? BillingPeriod.Monthly : BillingPeriod.None;
            DateTime? subStart = tier == LicenseTier.Pro ? DateTime.UtcNow : (DateTime?)null;
            // Pro and Expired allow 2 devices; every other tier allows 1.
            var deviceLimit = (tier == LicenseTier.Pro || tier == LicenseTier.Expired) ? 2 : 1;
            return new LicenseInfo(tier, trialDays, billing, subStart, deviceLimit, DevicesActive: 1);
        }

        /// <summary>
        /// Applies a dev tier override: writes a synthetic LicenseInfo, clears the promo,
        /// sets the word limit for the tier and persists the tier to the cache.
        /// </summary>
        public void ApplyDevTierOverride(LicenseTier tier)
        {
            Info = SynthesiseInfoForTier(tier);
            // The limit is set before SetCachedTier because that call persists the current
            // WordsLimit and WordsUsedThisWeek. WordsUsedThisWeek is kept as it is.
            WordsLimit = tier == LicenseTier.Free ? 2000 : 0;
            ActivePromo = null;
            // Stamping the cache with now restarts the 7-day grace window for the overridden tier.
            SetCachedTier(tier, DateTime.UtcNow);
            Log.Warning("[LICENSE-DEV] Applied dev override: tier={Tier}", tier);
        }

        private void ApplyForcedTier(LicenseTier tier)
        {
            // Bypass cache + network entirely. The env var is startup-immutable so
            // this runs once and the resulting state is stable for the session.
            CurrentTier = tier;
            // CheckLicenseAsync returns early while a tier is forced, so this timestamp is never
            // compared against the grace period.
            LastChecked = DateTime.UtcNow;
            WordsUsedThisWeek = 0;
            WordsLimit = tier == LicenseTier.Free ? 2000 : 0;
            Info = SynthesiseInfoForTier(tier);
            ActivePromo = null;
            Log.Warning(
                "[LICENSE-DEV] {Var}={Tier} — forced tier active; cache + proxy bypassed",
                ForceTierEnvVar, tier);
        }

        public void LoadCachedState()
        {
            var json = _storage.Get("license_cache");
            // With no cache entry, the defaults stay in place.
            if (json == null) return;

            try
            {
                var data = JsonSerializer.Deserialize<LicenseCacheData>(json);
                if (data == null) return;

                // The timestamp is written from UtcNow. Example: a cache 8 days old is older than
                // the grace period and becomes Expired; one exactly 7 days old is still trusted.
                var age = DateTime.UtcNow - data.Timestamp;
                if (age > CacheGracePeriod)
                {
                    // Grace expired — fail closed until the next successful check.
                    Log.Information("[LICENSE] Cache expired ({Days:F1} days old) — entering offline Expired state",
                        age.TotalDays);
                    // On this path the word counters keep their defaults and are not restored from
                    // the cache.
                    CurrentTier = LicenseTier.Expired;
                    LastChecked = data.Timestamp;
                    return;
                }

                // Enum.Parse is case-sensitive and throws on an unknown name. The catch below then
                // leaves CurrentTier at its default.
                CurrentTier = Enum.Parse<LicenseTier>(data.Tier);
                LastChecked = data.Timestamp;
                WordsUsedThisWeek = data.WordsUsed;
                WordsLimit = data.WordsLimit;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LICENSE] Failed to load cache");
            }
        }

        /// <summary>
        /// Persists the in-memory word counters alongside the tier, so set the counters first.
        /// </summary>
        public void SetCachedTier(LicenseTier tier, DateTime timestamp)
        {
            CurrentTier = tier;
            LastChecked = timestamp;

            var data = new LicenseCacheData
            {
                Tier = tier.ToString(),
                Timestamp = timestamp,
                WordsUsed = WordsUsedThisWeek,
                WordsLimit = WordsLimit
            };

            _storage.Set("license_cache", JsonSerializer.Serialize(data));
        }

        public async Task CheckLicenseAsync(HttpClient http, string proxyUrl, string deviceId)
        {
            // Dev bypass — never hit the proxy when a forced tier is in effect.
            if (_forcedTier.HasValue)
            {
                Log.Debug("[LICENSE-DEV] Skipping proxy check — forced tier {Tier} in effect", _forcedTier);
                return;
            }
            try
            {
                var body = new StringContent(JsonSerializer.Serialize(new { deviceId, platform = "windows" }), Encoding.UTF8, "application/json");
                var response = await http.PostAsync(proxyUrl + "/trial-status", body);

                // A non-2xx response changes nothing and is not logged. The offline downgrade in
                // the catch runs only on exceptions.
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;

                    var source = DecideTierFromTrialStatus(root, out var tier);
                    switch (source)
                    {
                        case TierSource.TrialDaysRemaining:
                            Log.Information("[LICENSE] /trial-status omitted tier; trialProDaysRemaining → {Tier}", tier);
                            break;
                        case TierSource.Default:
                            Log.Information("[LICENSE] /trial-status omitted tier and trialProDaysRemaining — defaulting to trial");
                            break;
                    }

                    // An unknown tier name leaves all state untouched and writes no cache.
                    if (Enum.TryParse(tier, true, out LicenseTier parsedTier))
                    {
                        CurrentTier = parsedTier;
                        // This same timestamp is later passed to SetCachedTier, so the cache and
                        // LastChecked agree.
                        LastChecked = DateTime.UtcNow;

                        // Cache license_token when none is stored yet; it is needed
                        // to deactivate this device later.
                        if (root.TryGetProperty("license_token", out var lt) &&
                            lt.ValueKind == JsonValueKind.String)
                        {
                            var newToken = lt.GetString();
                            // A key is stored only when none exists, so a key saved by
                            // ActivateLicenseAsync is never replaced here.
                            if (newToken is not null && !string.IsNullOrEmpty(newToken) &&
                                string.IsNullOrEmpty(_storage.Get("license_key")))
                            {
                                _storage.Set("license_key", newToken);
                                Log.Information("[LICENSE] Cached license_token from /trial-status — enables Deactivate on this device");
                            }
                        }

                        // GetInt32 throws if the value is not an Int32. The catch then runs with
                        // CurrentTier already changed in memory but before the cache write.
                        if (root.TryGetProperty("wordsUsed", out var used))
                            WordsUsedThisWeek = used.GetInt32();
                        if (root.TryGetProperty("wordsLimit", out var limit))
                            WordsLimit = limit.GetInt32();

                        // Additional fields the proxy provides; missing fields fall back to safe
                        // defaults so an older proxy version won't throw.
                        var trialDays = 0;
                        var billing = BillingPeriod.None;
                        DateTime? subStart = null;
                        var deviceLimit = 0;
                        var devicesActive = 0;

                        if (root.TryGetProperty("trialDaysRemaining", out var daysEl))
                            trialDays = daysEl.GetInt32();
                        if (root.TryGetProperty("billingPeriod", out var bpEl))
                        {
                            var bpStr = bpEl.GetString();
                            if (bpStr is not null && Enum.TryParse<BillingPeriod>(bpStr, ignoreCase: true, out var bp))
                                billing = bp;
                        }
                        if (root.TryGetProperty("subscriptionStart", out var ssEl)
                            && ssEl.TryGetDateTime(out var ss))
                            subStart = ToUtc(ss);
                        if (root.TryGetProperty("deviceLimit", out var dlEl))
                            deviceLimit = dlEl.GetInt32();
                        if (root.TryGetProperty("devicesActive", out var daEl))
                            devicesActive = daEl.GetInt32();

                        // Uses the parsed enum rather than the raw string, so a lower-case "pro"
                        // still yields LicenseTier.Pro.
                        Info = new LicenseInfo(CurrentTier, trialDays, billing, subStart, deviceLimit, devicesActive);

                        // A response without a promo object clears any promo from an earlier
                        // check.
                        if (root.TryGetProperty("promo", out var promoEl)
                            && promoEl.ValueKind == JsonValueKind.Object)
                        {
                            ActivePromo = ParsePromo(promoEl);
                        }
                        else
                        {
                            ActivePromo = null;
                        }

                        // Runs after the word counters and Info are updated, so the cache reflects
                        // this response.
                        SetCachedTier(CurrentTier, LastChecked);
                        Log.Information("[LICENSE] Tier={Tier}, words={Used}/{Limit}",
                            CurrentTier, WordsUsedThisWeek, WordsLimit);
                    }
                    else
                    {
                        Log.Warning("[LICENSE] /trial-status unknown tier={Tier}", tier);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LICENSE] Check failed, using cached state");
                // Graceful degradation: if the last successful check is older than the grace
                // period, downgrade to Expired rather than silently grandfather a paid user.
                var age = DateTime.UtcNow - LastChecked;
                // default means no successful check and no cache, so there is nothing to age. The
                // Expired test avoids a repeat log when LoadCachedState already expired the tier.
                // Example: a last success 8 days ago with tier Pro becomes Expired.
                if (LastChecked != default && age > CacheGracePeriod && CurrentTier != LicenseTier.Expired)
                {
                    Log.Information("[LICENSE] Offline grace exhausted ({Days:F1} days) — degrading to Expired",
                        age.TotalDays);
                    CurrentTier = LicenseTier.Expired;
                }
            }
        }

        /// <summary>
        /// Debounced usage refresh. No-ops for non-Free tiers, when not configured,
        /// or if debounced (within <see cref="UsageRefreshDebounce"/> of last refresh).
        /// </summary>
        public async Task RefreshUsageAsync()
        {
            // Only Free has a quota worth polling.
            if (CurrentTier != LicenseTier.Free) return;
            if (_http is null || string.IsNullOrEmpty(_proxyUrl) || string.IsNullOrEmpty(_deviceId)) return;

            if (DateTime.UtcNow - _lastUsageRefresh < UsageRefreshDebounce) return;
            // The stamp is taken before the request, so failed or slow requests also count toward
            // the 10-second debounce.
            _lastUsageRefresh = DateTime.UtcNow;

            try
            {
                var body = new StringContent(
                    JsonSerializer.Serialize(new { deviceId = _deviceId, platform = "windows" }),
                    Encoding.UTF8,
                    "application/json");
                var response = await _http.PostAsync(_proxyUrl + "/trial-status", body);
                if (!response.IsSuccessStatusCode) return;

                var responseBody = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseBody);
                var root = doc.RootElement;
                // Only the counters are updated. The tier and the cache are not touched.
                if (root.TryGetProperty("wordsUsed", out var used))
                    WordsUsedThisWeek = used.GetInt32();
                if (root.TryGetProperty("wordsLimit", out var limit))
                    WordsLimit = limit.GetInt32();

                EvaluateQuotaWarning();
            }
            catch (Exception ex)
            {
                // Silent failure — this is a non-critical refresh.
                Log.Debug(ex, "[LICENSE] RefreshUsageAsync failed (ignored)");
            }
        }

        /// <summary>
        /// Free-tier only. Fires a one-shot indicator toast when weekly usage crosses 80%,
        /// capped at once per ISO week via <see cref="SettingsService.LastQuotaWarningWeek"/>.
        /// </summary>
        private void EvaluateQuotaWarning()
        {
            if (CurrentTier != LicenseTier.Free) return;
            var limit = WordsLimit;
            var used = WordsUsedThisWeek;
            // Avoids dividing by zero and skips tiers whose limit is 0.
            if (limit <= 0) return;

            var ratio = (double)used / limit;
            // A warning is shown only when usage is from 80% up to, but not including, the full
            // limit. Example with a limit of 2000: 1600 shows "400 words left", while 1599 and
            // 2000 show nothing.
            if (ratio < 0.8 || used >= limit) return;

            var thisWeek = CurrentISOWeekKey();
            // At most one warning per ISO week. The week is saved before the toast, so it is
            // marked even if Show throws.
            if (_settings.LastQuotaWarningWeek == thisWeek) return;

            _settings.LastQuotaWarningWeek = thisWeek;
            _settings.Save();
            var left = Math.Max(0, limit - used);
            FloatingIndicator.Show($"{left} words left this week", IndicatorState.Info);
        }

        public static string CurrentISOWeekKey()
        {
            var now = DateTime.UtcNow;
            // The year comes from ISOWeek.GetYear because late-December days can belong to week 01
            // of the next ISO year. The key pads to four-digit years and two-digit weeks, e.g.
            // "W03".
            var week = ISOWeek.GetWeekOfYear(now);
            var year = ISOWeek.GetYear(now);
            return $"{year:D4}-W{week:D2}";
        }

        /// <summary>
        /// Defensive parser for the /trial-status promo block. Returns null rather than
        /// throwing on any unexpected shape.
        /// </summary>
        private static PromoInfo? ParsePromo(JsonElement promo)
        {
            try
            {
                // A missing "code" throws and ends in the catch, returning null. An empty code
                // also returns null.
                var code = promo.GetProperty("code").GetString() ?? "";
                if (string.IsNullOrEmpty(code)) return null;

                var percent = promo.TryGetProperty("percent", out var p) ? p.GetInt32() : 0;
                DateTime expiresAt;
                if (promo.TryGetProperty("expiresAt", out var exp)
                    && exp.ValueKind == JsonValueKind.String
                    && exp.TryGetDateTime(out var ts))
                    expiresAt = ToUtc(ts);
                else
                    expiresAt = DateTime.UtcNow;

                // Spots and campaign are null when absent. A non-integer spots value throws and
                // nulls the whole promo.
                int? spots = promo.TryGetProperty("spotsRemaining", out var sp) ? sp.GetInt32() : null;
                var campaign = promo.TryGetProperty("campaign", out var cp) ? cp.GetString() : null;

                return new PromoInfo(code, percent, expiresAt, spots, campaign);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LICENSE] Promo parse failed");
                return null;
            }
        }

        /// <summary>
        /// POST /devices — lists every currently-active device under this license.
        /// Returns an empty list on any failure.
        /// </summary>
        public async Task<List<RemoteDevice>> FetchDevicesAsync(
            HttpClient http, string proxyUrl, string deviceId, CancellationToken ct = default)
        {
            try
            {
                var body = new StringContent(
                    JsonSerializer.Serialize(new { deviceId }),
                    Encoding.UTF8,
                    "application/json");
                var response = await http.PostAsync(proxyUrl + "/devices", body, ct);
                if (!response.IsSuccessStatusCode)
                {
                    var errBody = await response.Content.ReadAsStringAsync(ct);
                    Log.Warning("[LICENSE] /devices {Status}: {Body}", response.StatusCode, errBody);
                    return [];
                }

                var responseBody = await response.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(responseBody);
                // A missing "devices" gives an empty list. A value that is not an array throws and
                // also ends as an empty list.
                if (!doc.RootElement.TryGetProperty("devices", out var arr))
                    return [];

                var devices = new List<RemoteDevice>();
                foreach (var el in arr.EnumerateArray())
                {
                    // Each element must have "device_id". If one lacks it, the whole call returns
                    // empty rather than a partial list.
                    var id = el.GetProperty("device_id").GetString() ?? "";
                    var platform = el.TryGetProperty("platform", out var p) && p.ValueKind == JsonValueKind.String
                        ? p.GetString() ?? ""
                        : "";
                    DateTime? lastSeen = null;
                    if (el.TryGetProperty("last_seen", out var ls) && ls.ValueKind == JsonValueKind.String
                        && ls.TryGetDateTime(out var ts))
                        lastSeen = ToUtc(ts);
                    string? name = el.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                        ? n.GetString()
                        : null;
                    devices.Add(new RemoteDevice(id, platform, lastSeen, name));
                }
                return devices;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LICENSE] Fetch devices failed");
                return [];
            }
        }

        /// <summary>
        /// POST /deactivate — frees a slot on the license. Returns true on HTTP 2xx.
        /// </summary>
        public async Task<bool> DeactivateDeviceAsync(
            HttpClient http, string proxyUrl, string deviceIdToRemove, CancellationToken ct = default)
        {
            // The key is stored either by ActivateLicenseAsync or from a license_token in
            // /trial-status.
            var licenseKey = _storage.Get("license_key");
            if (string.IsNullOrEmpty(licenseKey))
            {
                Log.Warning("[LICENSE] Deactivate: no license_key in secure storage; cannot deactivate");
                return false;
            }
            try
            {
                var body = new StringContent(
                    JsonSerializer.Serialize(new { deviceId = deviceIdToRemove, licenseKey }),
                    Encoding.UTF8,
                    "application/json");
                var response = await http.PostAsync(proxyUrl + "/deactivate", body, ct);
                if (!response.IsSuccessStatusCode)
                {
                    var errBody = await response.Content.ReadAsStringAsync(ct);
                    Log.Warning("[LICENSE] /deactivate {Status}: {Body}", response.StatusCode, errBody);
                }
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LICENSE] Deactivate failed");
                return false;
            }
        }

        /// <summary>
        /// POST /migrate-device — moves an install from the old device id to the new one.
        /// Returns true on HTTP 2xx.
        /// </summary>
        public async Task<bool> MigrateDeviceAsync(
            HttpClient http, string proxyUrl,
            string oldDeviceId, string newDeviceId, CancellationToken ct = default)
        {
            try
            {
                var body = new StringContent(
                    JsonSerializer.Serialize(new { oldDeviceId, newDeviceId }),
                    Encoding.UTF8,
                    "application/json");
                var response = await http.PostAsync(proxyUrl + "/migrate-device", body, ct);
                if (!response.IsSuccessStatusCode)
                {
                    var errBody = await response.Content.ReadAsStringAsync(ct);
                    Log.Warning("[LICENSE] /migrate-device {Status}: {Body}", response.StatusCode, errBody);
                }
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LICENSE] Migrate failed");
                return false;
            }
        }

        /// <summary>
        /// No try/catch: exceptions from /activate reach the caller. The key is saved only on 2xx,
        /// and the follow-up check catches its own failures.
        /// </summary>
        public async Task ActivateLicenseAsync(HttpClient http, string proxyUrl, string deviceId, string licenseKey)
        {
            var body = new StringContent(JsonSerializer.Serialize(new { deviceId, licenseKey }), Encoding.UTF8, "application/json");
            var response = await http.PostAsync(proxyUrl + "/activate", body);

            if (response.IsSuccessStatusCode)
            {
                _storage.Set("license_key", licenseKey);
                await CheckLicenseAsync(http, proxyUrl, deviceId);
            }
            else
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                Log.Warning("[LICENSE] /activate {Status}: {Body}", response.StatusCode, responseBody);
            }
        }

        /// <summary>
        /// Coerces a DateTime into UTC regardless of what kind the caller handed us.
        /// Unspecified-kind inputs get SpecifyKind(Utc) (treated as already UTC);
        /// local-kind inputs get translated via ToUniversalTime(). No-op for values
        /// already in UTC.
        /// </summary>
        private static DateTime ToUtc(DateTime dt) =>
            dt.Kind switch
            {
                DateTimeKind.Unspecified => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
                DateTimeKind.Utc => dt,
                _ => dt.ToUniversalTime(),
            };

        /// <summary>
        /// The serialized shape of "license_cache". Renaming these properties or the LicenseTier
        /// members makes existing caches fail to load, which leaves the defaults in place.
        /// </summary>
        private class LicenseCacheData
        {
            public string Tier { get; set; } = "trial";
            public DateTime Timestamp { get; set; }
            public int WordsUsed { get; set; }
            public int WordsLimit { get; set; }
        }
    }
}
