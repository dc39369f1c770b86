using System.Globalization;
using System.Text.Json;
using Tordedex.Services;
using Xunit;

namespace Tordedex.Tests;

public class LicenseManagerTests
{
    [Theory]
    [InlineData("""{"tier":"expired","trialProDaysRemaining":5}""", LicenseManager.TierSource.TierField, "expired")]
    [InlineData("""{"tier":"","trialProDaysRemaining":3}""", LicenseManager.TierSource.TrialDaysRemaining, "trial")]
    [InlineData("""{"tier":null,"trialProDaysRemaining":0}""", LicenseManager.TierSource.TrialDaysRemaining, "free")]
    [InlineData("""{"trialProDaysRemaining":"5"}""", LicenseManager.TierSource.Default, "trial")]
    [InlineData("""{"trialProDaysRemaining":2.5}""", LicenseManager.TierSource.Default, "trial")]
    [InlineData("{}", LicenseManager.TierSource.Default, "trial")]
    public void DecideTierFromTrialStatus(string json, LicenseManager.TierSource source, string tier)
    {
        using var doc = JsonDocument.Parse(json);

        Assert.Equal(source, LicenseManager.DecideTierFromTrialStatus(doc.RootElement, out var got));
        Assert.Equal(tier, got);
    }

    [Fact]
    public void CurrentISOWeekKey_NamesTheIsoWeekOfToday()
    {
        // The method reads the clock itself, so the year boundary cannot be driven; instead the key
        // is checked against its meaning: the Monday of the named ISO week is at most six days
        // back. A calendar-year key fails this in the days around New Year.
        var key = LicenseManager.CurrentISOWeekKey();

        Assert.Matches(@"^\d{4}-W\d{2}$", key);
        var monday = ISOWeek.ToDateTime(int.Parse(key[..4]), int.Parse(key[6..]), DayOfWeek.Monday);
        var days = (DateTime.UtcNow.Date - monday).TotalDays;
        Assert.InRange(days, 0, 6);
    }
}
