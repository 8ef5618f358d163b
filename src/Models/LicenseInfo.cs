using System;

namespace ExpansorDeTexto.Models;

public class LicenseInfo
{
    public string LicenseKey { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Plan { get; set; } = "";
    /// <summary>
    /// Null for a license without an expiry date.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }
    public string DeviceId { get; set; } = "";
    public DateTime ActivatedAtUtc { get; set; }
    public DateTime LastValidatedAtUtc { get; set; }
    /// <summary>
    /// Latest license clock reading, so a clock wound back between runs cannot restore lost time.
    /// </summary>
    public DateTime LastObservedAtUtc { get; set; }
    public bool ServerRejected { get; set; }
    /// <summary>
    /// The last expiry reminder shown, as expiry and stage.
    /// </summary>
    public string? LastReminderToken { get; set; }
}
