/*
 * Holds enums and positional records with init-only properties that describe an account's license,
 * billing period, promotion and devices; it contains no logic.
 */
namespace Tordedex.Services;

public enum LicenseTier { Trial, Pro, Lifetime, Expired, Cancelled, Free, Local }

public enum BillingPeriod { None, Monthly, Annual }

/// <summary>
/// As a record, two LicenseInfo values with equal fields compare equal.
/// </summary>
public record LicenseInfo(
    LicenseTier Tier,
    int TrialDaysRemaining,
    BillingPeriod BillingPeriod,
    DateTime? SubscriptionStartUtc,
    int DeviceLimit,
    int DevicesActive);

/// <summary>
/// SpotsRemaining is nullable, so an absent count stays distinct from zero.
/// </summary>
public record PromoInfo(
    string Code,
    int PercentOff,
    DateTime ExpiresAtUtc,
    int? SpotsRemaining,
    string CampaignName);

/// <summary>One entry in the account's device list.</summary>
public record RemoteDevice(
    string DeviceId,
    string Platform,
    DateTime? LastSeenUtc,
    string? Name);
