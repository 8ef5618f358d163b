/*
 * Immutable outcome of a license check. Ok sets Success to true and fills every field, while Fail
 * sets only Success to false and the message, so the customer, plan and device stay empty strings
 * and ExpiresAtUtc stays null.
 */
namespace ExpansorDeTexto.Services;

public sealed class LicenseValidationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string Plan { get; init; } = "";
    public DateTime? ExpiresAtUtc { get; init; }
    public string DeviceId { get; init; } = "";

    /// <summary>
    /// Callers can leave out message to get the default activation text.
    /// </summary>
    public static LicenseValidationResult Ok(string customerName, string plan, DateTime? expiresAtUtc, string deviceId, string message = "Licença ativada com sucesso.") => new()
    {
        Success = true,
        Message = message,
        CustomerName = customerName,
        Plan = plan,
        ExpiresAtUtc = expiresAtUtc,
        DeviceId = deviceId
    };

    public static LicenseValidationResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}
