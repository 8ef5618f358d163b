/*
 * Checks that UsageSummary records per-day usage on a shortcut and totals uses, saved characters
 * and saved seconds for today, the current month and all time. Used builds a shortcut by recording
 * each date and character pair, then bumps the item's lifetime counters itself.
 */
using ExpansorDeTexto.Models;
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto.Tests;

public class UsageSummaryTests
{
    /// <summary>
    /// A fixed reference date keeps period boundaries independent of the clock.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 12, 13);

    private static ShortcutItem Used(params (DateOnly Date, int Characters)[] uses)
    {
        var item = new ShortcutItem { Shortcut = "att", Phrase = "Atenciosamente" };
        foreach (var (date, characters) in uses)
        {
            UsageSummary.Record(item, date, characters, 40);
            item.Uses++;
            item.SavedCharacters += characters;
        }
        return item;
    }

    [Fact]
    public void TotalsForTodayThisMonthAndAllTime()
    {
        // For the month, only December 2026 dates count, so 200, 100 and 20 make 320 characters.
        var items = new[]
        {
            Used((Today, 200), (Today.AddDays(-1), 100), (new DateOnly(2026, 11, 30), 400)),
            Used((Today, 20), (new DateOnly(2025, 12, 13), 40))
        };

        // The asserted seconds imply 0.3 per character, so 220 characters give 66.
        Assert.Equal(new UsageTotals(2, 220, 66), UsageSummary.Calculate(items, UsagePeriod.Today, Today));
        Assert.Equal(new UsageTotals(3, 320, 96), UsageSummary.Calculate(items, UsagePeriod.Month, Today));
        Assert.Equal(new UsageTotals(5, 760, 228), UsageSummary.Calculate(items, UsagePeriod.All, Today));
        // 5400 seconds is 1.5 hours, and at 10 per hour that gives 15.
        Assert.Equal(15m, new UsageTotals(0, 0, 5400).Value(10m));
    }

    [Fact]
    public void RecordAddsToTheSameDaysEntry()
    {
        // The two uses today merge into one entry of 300 characters, while tomorrow's use makes a
        // second entry.
        var item = Used((Today, 200), (Today, 100), (Today.AddDays(1), 10));

        Assert.Equal(2, item.DailyUsage.Count);
        var today = item.DailyUsage.Single(x => x.Date == Today);
        Assert.Equal((2L, 300L, 90.0), (today.Uses, today.SavedCharacters, today.SavedSeconds));
    }
}
