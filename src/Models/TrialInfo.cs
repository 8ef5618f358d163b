/*
 * Holds a trial's start and expiry times, the server's time at the start, and the device
 * identifier.
 */
using System;

namespace ExpansorDeTexto.Models;

public class TrialInfo
{
    public DateTime StartedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime ServerTimeUtcAtStart { get; set; }
    public string DeviceId { get; set; } = "";
}
