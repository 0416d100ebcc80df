/*
 * Pins the health bands and the countdown by uptime, the split of a span into days, hours, minutes
 * and seconds, and how BsodExplainer handles catalogued, zero and unknown stop codes per language.
 */
using Uptime.Core;

namespace Uptime.Tests.Core;

public class RulesTests
{
    /// <summary>
    /// At 2.999 days the level is Good with 4.001 days left before day seven, counted up to 5. At
    /// 3.0 it is already Attention. At 7.0 it is still Attention with 0 left. Past 7 it is
    /// Maintenance, and the count stays at 0 rather than going negative.
    /// </summary>
    [Theory]
    [InlineData(2.999, HealthLevel.Good, 5)]
    [InlineData(3.0, HealthLevel.Attention, 4)]
    [InlineData(7.0, HealthLevel.Attention, 0)]
    [InlineData(7.001, HealthLevel.Maintenance, 0)]
    public void Health_and_days_until_maintenance_change_at_their_bounds(double days, HealthLevel level, int daysLeft)
    {
        Assert.Equal(level, Health.For(TimeSpan.FromDays(days)));
        Assert.Equal(daysLeft, Health.DaysUntilMaintenance(TimeSpan.FromDays(days)));
    }

    [Fact]
    public void UptimeParts_splits_whole_days_and_clamps_negative_spans()
    {
        // 50 hours becomes 2 days and 2 hours, and a negative span becomes all zeros.
        Assert.Equal(new UptimeParts(2, 2, 3, 4), UptimeParts.From(new TimeSpan(50, 3, 4)));
        Assert.Equal(new UptimeParts(0, 0, 0, 0), UptimeParts.From(TimeSpan.FromMinutes(-5)));
    }

    [Fact]
    public void BsodExplainer_reads_known_zero_and_uncatalogued_codes()
    {
        // "EN" in capitals still gets the English meaning, and codes print as eight lower-case hex
        // digits.
        var known = BsodExplainer.Explain(0xD1, "EN");
        Assert.Equal(("0x000000d1", "DRIVER_IRQL_NOT_LESS_OR_EQUAL"), (known.HexCode, known.Name));
        Assert.StartsWith("Same as 0xa", known.Meaning);

        var zero = BsodExplainer.Explain(0, "en");
        Assert.Equal(("No code", "—"), (zero.HexCode, zero.Name));

        var unknown = BsodExplainer.Explain(0x1234, "en");
        Assert.Equal("Uncataloged", unknown.Name);
        Assert.Contains("0x00001234", unknown.Meaning);
    }

    [Fact]
    public void BsodExplainer_gives_english_only_for_en_and_follows_the_localizer_without_a_language()
    {
        var other = BsodExplainer.Explain(0xD1, "it");
        Assert.NotEqual(BsodExplainer.Explain(0xD1, "en").Meaning, other.Meaning);
        Assert.Equal("DRIVER_IRQL_NOT_LESS_OR_EQUAL", other.Name);

        var current = Localizer.Instance.Language;
        // Omitting the language uses the Localizer's current one.
        Assert.Equal(BsodExplainer.Explain(0xD1, current), BsodExplainer.Explain(0xD1));
    }
}
