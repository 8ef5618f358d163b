using ExpansorDeTexto.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ExpansorDeTexto.Services;

/// <summary>
/// Contrato do serviço de licença. Permite trocar a implementação local
/// por uma consulta a servidor, sem mexer nas janelas que usam a licença.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// True when a purchased key is activated; the trial is tracked separately.
    /// </summary>
    bool IsActivated { get; }
    LicenseInfo? CurrentLicense { get; }

    /// <summary>Identificador estável desta máquina (usado ao reservar/liberar na nuvem).</summary>
    string DeviceId { get; }

    /// <summary>
    /// Synchronous activation, separate from ActivateOnlineAsync, which also reserves the device.
    /// </summary>
    LicenseValidationResult Activate(string licenseKey);

    /// <summary>Ativa contra o servidor e reserva esta máquina na licença.</summary>
    Task<LicenseValidationResult> ActivateOnlineAsync(string licenseKey, CancellationToken cancellationToken = default);

    /// <summary>Revalida contra o servidor.</summary>
    Task<LicenseValidationResult> ValidateOnlineAsync(CancellationToken cancellationToken = default);

    /// <summary>Inicia o teste pelo servidor.</summary>
    Task<LicenseValidationResult> StartTrialOnlineAsync(CancellationToken cancellationToken = default);

    /// <summary>Informação do período de teste atual.</summary>
    TrialInfo? CurrentTrial { get; }

    /// <summary>
    /// Reports the trial period only, independent of IsActivated.
    /// </summary>
    bool IsTrialActive { get; }

    /// <summary>Tempo restante da licença comprada.</summary>
    System.TimeSpan LicenseRemaining { get; }

    /// <summary>
    /// Time left in the trial, alongside LicenseRemaining for purchased keys.
    /// </summary>
    System.TimeSpan TrialRemaining { get; }

    /// <summary>Libera a máquina no servidor e apaga a licença local.</summary>
    Task DeactivateOnlineAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Local-only counterpart of DeactivateOnlineAsync; nothing here promises a server release.
    /// </summary>
    void Deactivate();

    /// <summary>Consome o direito de emitir o aviso de expiração próxima
    /// de uma licença comprada.</summary>
    bool TakeExpiryReminder();
}
