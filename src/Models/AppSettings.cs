/*
 * Holds user preferences with their defaults: an on/off switch, a trigger key combination, a
 * startup choice, typing speed, labor cost and categories.
 */
namespace ExpansorDeTexto.Models;

public class AppSettings
{
    public bool Enabled { get; set; } = true;
    public uint TriggerModifiers { get; set; } = 6;
    public uint TriggerKey { get; set; } = 32;
    public bool StartWithWindows { get; set; }
    public int TypingWordsPerMinute { get; set; } = 40;
    public decimal HourlyLaborCost { get; set; } = 10m;
    public List<string> Categories { get; set; } = new();
}
