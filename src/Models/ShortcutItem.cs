/*
 * Holds one shortcut with its expansion phrase, category, active flag and usage counters. JSON
 * serialization skips the per-use time estimate, so it stays zero after loading unless set again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ExpansorDeTexto.Models;

public class ShortcutItem
{
    public string Shortcut { get; set; } = "";
    public string Phrase { get; set; } = "";
    // Numeração fixa por atalho
    public long? CreationOrder { get; set; }
    public string Category { get; set; } = "Geral";

    public bool IsActive { get; set; } = true;

    public long Uses { get; set; }

    public long SavedCharacters { get; set; }

    // Uso agregado por dia.
    public List<DailyUsage> DailyUsage { get; set; } = new();

    [JsonIgnore]
    public double EstimatedSecondsPerUse { get; set; }

    /// <summary>
    /// Adds the seconds saved in the daily records to the uses those records miss, times the
    /// per-use estimate. A null list counts as empty. Example: Uses 10, daily uses 7 saving 20 s,
    /// estimate 2 gives 20 + 3 × 2 = 26.
    /// </summary>
    [JsonIgnore]
    public double TotalEstimatedSeconds =>
        (DailyUsage ?? new()).Sum(x => x.SavedSeconds) +
        Math.Max(0, Uses - (DailyUsage ?? new()).Sum(x => x.Uses)) * EstimatedSecondsPerUse;
}
