/*
 * Counters for one shortcut on one date, which UsageSummary.Record adds to.
 */
namespace ExpansorDeTexto.Models;

public class DailyUsage
{
    public DateOnly Date { get; set; }
    public long Uses { get; set; }
    public long SavedCharacters { get; set; }
    public double SavedSeconds { get; set; }
}
