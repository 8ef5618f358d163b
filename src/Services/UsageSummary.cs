/*
 * Adds up shortcut usage over a period and records each new use into per-day entries.
 */
using ExpansorDeTexto.Models;

namespace ExpansorDeTexto.Services;

public sealed record UsageTotals(long Uses, long Characters, double Seconds)
{
    /// <summary>
    /// For example, 7200 seconds at a cost of 10 gives 2 hours × 10 = 20.
    /// </summary>
    public decimal Value(decimal hourlyCost) => (decimal)(Seconds / 3600) * hourlyCost;
}

public static class UsageSummary
{
    public static UsageTotals Calculate(IEnumerable<ShortcutItem> items, UsagePeriod period, DateOnly today)
    {
        var all = items.ToList();
        if (period == UsagePeriod.All)
            return new UsageTotals(all.Sum(x => x.Uses), all.Sum(x => x.SavedCharacters), all.Sum(x => x.TotalEstimatedSeconds));
        // Month runs from the first of today's month through today, while All uses lifetime totals
        // instead of daily entries.
        var start = period == UsagePeriod.Today ? today : new DateOnly(today.Year, today.Month, 1);
        var days = all.SelectMany(x => x.DailyUsage ?? new()).Where(x => x.Date >= start && x.Date <= today).ToList();
        return new UsageTotals(days.Sum(x => x.Uses), days.Sum(x => x.SavedCharacters), days.Sum(x => x.SavedSeconds));
    }

    public static void Record(ShortcutItem item, DateOnly today, int savedCharacters, int wordsPerMinute)
    {
        item.DailyUsage ??= new List<DailyUsage>();
        var day = item.DailyUsage.FirstOrDefault(x => x.Date == today);
        if (day is null)
        {
            day = new DailyUsage { Date = today };
            item.DailyUsage.Add(day);
        }
        day.Uses++;
        day.SavedCharacters += savedCharacters;
        // Assumes five characters per word, so 50 characters at 40 wpm give 50 × 60 / 200 = 15
        // seconds. A speed below 1 counts as 1.
        day.SavedSeconds += savedCharacters * 60.0 / (Math.Max(1, wordsPerMinute) * 5.0);
    }
}
