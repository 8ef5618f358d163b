/*
 * Manages this app's commercial license and free trial on one Windows device. It derives a device
 * ID, loads DPAPI-encrypted license and trial records from the user's application data folder, and
 * calls a license server over HTTP to activate, validate and deactivate licenses and to start
 * trials. Activation, validation and trial answers are accepted only after their fields are
 * checked against this device and key and an RSA signature is verified. The embedded public key
 * checks a JSON rebuild of the signed fields. Accepted server times go to two clock objects, whose
 * state, together with the cached records, drives IsActivated, IsTrialActive and the
 * remaining-time properties.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ExpansorDeTexto.Models;
using Microsoft.Win32;

namespace ExpansorDeTexto.Services
{
    public sealed class LicenseService : ILicenseService
    {
        /// <summary>
        /// Per-user data folder; it must be set before DeviceId is computed because the device.id
        /// fallback file lives here.
        /// </summary>
        private readonly string _folder;
        private readonly string _licenseFile;
        private readonly string _trialFile;
        private readonly string _apiBaseUrl;
        /// <summary>
        /// One client serves every license call. Its 15-second timeout surfaces as
        /// TaskCanceledException, which the activate, validate and trial methods catch and the
        /// deactivate call lets propagate.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Set in StartTrialOnlineAsync from the signed server time and expiry, and cleared there
        /// when a trial answer fails verification.
        /// </summary>
        private readonly TrialSessionClock _trialClock = new();
        /// <summary>
        /// Restored from the stored record at startup and advanced from server time on each
        /// accepted activation or validation.
        /// </summary>
        private readonly LicenseClock _licenseClock = new();
        /// <summary>
        /// Serializes StartTrialOnlineAsync so concurrent callers cannot interleave their requests
        /// or overwrite each other's trial state.
        /// </summary>
        private readonly SemaphoreSlim _trialLock = new(1, 1);
        /// <summary>
        /// Null means no record loaded, or a file that failed to decrypt, parse or match this
        /// device.
        /// </summary>
        private LicenseInfo? _currentLicense;
        private TrialInfo? _currentTrial;

        /// <summary>
        /// Public key used by VerifyPayload, VerifySignature and VerifyTrialSignature; answers
        /// signed with any other key fail verification.
        /// </summary>
        private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAt6xhayBqTULtrorZ6pUd
        UOw6xtAo6LOaclRzr2yzk15AkQoArhEurf1E/uSjcRxtmBO27mxvKe26CZGmN4i3
        PQucGjev5YqeULkF/6xNFWyhTvdlAinXjrytmB9GXSlLBjdto0VeT8uoEpYY3X1B
        Irktb1tYQaDEIXeHYt+zFUOw6EkUR+pLRDXWbm1rOnO7i+gXZwbtQUX/hbj3tsLf
        HvmqKxRBikfx4LTFVyYBCTZNRSzdp6AqxV3CHHrDw+QOvy/TO+88hHniWGmIhlFv
        jqXRxMi1m86Zh2XnKyxF1nBjQuf9UmdYILt/m3DmW78pbm24od8BEd9v15EKUP6Q
        I0oZwEsbKadiC0Mle/Q3zL2oGvzLcRQXFPUFj95mnhflAzVgShEe9JYU3sarToNL
        dmIbmtbnK5Z1neYGNo5A04GrJLxr1oAvQr5jm9N3fmukNSWpyzJE2kXWexofd4uZ
        5oPK2Oq6zCBCtKcCs6WYtcqtlBYSDViaxdOEthjYAFOJAgMBAAE=
        -----END PUBLIC KEY-----
        """;

        public string DeviceId { get; }

        public LicenseInfo? CurrentLicense => _currentLicense;
        public TrialInfo? CurrentTrial => _currentTrial;
        /// <summary>
        /// True only for a license the server has not rejected that belongs to this device and is
        /// either without expiry or has time left while the license clock does not demand an online
        /// check.
        /// </summary>
        public bool IsActivated =>
            _currentLicense is
            {
                ServerRejected: false
            }
            && string.Equals(_currentLicense!.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase)
            && (_currentLicense!.ExpiresAtUtc is null ||
                (!_licenseClock.RequiresOnlineCheck && LicenseRemaining > TimeSpan.Zero));
        /// <summary>
        /// Measured against the license clock rather than the system time; a license without expiry
        /// reports TimeSpan.MaxValue.
        /// </summary>
        public TimeSpan LicenseRemaining => _currentLicense?.ExpiresAtUtc is { } expiresAt ? expiresAt - _licenseClock.UtcNow : TimeSpan.MaxValue;
        /// <summary>
        /// Returns true at most once per reminder stage for the "Anual" plan, persisting a token so
        /// the same stage is not reported again after a restart.
        /// </summary>
        public bool TakeExpiryReminder()
        {
            var license = _currentLicense;
            if (license?.ExpiresAtUtc is not { } expiresAt || license.Plan != "Anual") return false;
            var days = (int)Math.Ceiling(LicenseRemaining.TotalDays);
            // Rounds remaining days up and maps them to the stage at or above. For example, 10.2
            // days becomes 11 and stage 15, and 0.4 days becomes 1 and stage 1. Anything already
            // expired becomes 0, and more than 30 days gives -1, so no reminder is shown.
            var stage = days <= 0 ? 0 : days <= 1 ? 1 : days <= 7 ? 7 : days <= 15 ? 15 : days <= 30 ? 30 : -1;
            if (stage < 0) return false;
            // Because the expiry is part of the token, a new expiry date after renewal makes old
            // tokens stop matching and the stages fire again.
            var token = expiresAt.ToString("O") + ":" + stage;
            if (license.LastReminderToken == token) return false;
            license.LastReminderToken = token;
            SaveLicense(license);
            return true;
        }
        /// <summary>
        /// Any loaded license, even an expired or rejected one, suppresses the trial; otherwise the
        /// trial must match this device and the trial clock must report it active.
        /// </summary>
        public bool IsTrialActive => _currentLicense is null && _currentTrial is not null && string.Equals(_currentTrial.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase) && _trialClock.IsActive;
        public TimeSpan TrialRemaining => _trialClock.Remaining;

        public LicenseService()
        {
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExpansorDeTexto");
            Directory.CreateDirectory(_folder);
            _licenseFile = Path.Combine(_folder, "license.dat");
            _trialFile = Path.Combine(_folder, "trial.dat");
            _apiBaseUrl = LoadApiBaseUrl();
            // Must run after _folder is set and before loading, since both loaders drop records
            // whose DeviceId differs from this one.
            DeviceId = GetOrCreateDeviceId();
            _currentLicense = LoadLicense();
            // Seeds the license clock with the later of the two stored times: validated on day 1
            // but last observed on day 5 restores from day 5.
            if (_currentLicense is not null) _licenseClock.Restore(_currentLicense.LastObservedAtUtc > _currentLicense.LastValidatedAtUtc ? _currentLicense.LastObservedAtUtc : _currentLicense.LastValidatedAtUtc);
            _currentTrial = LoadTrial();
        }

        public LicenseValidationResult Activate(string licenseKey)
        {
            // Offline activation is not offered; callers always get this failure and must use
            // ActivateOnlineAsync.
            return LicenseValidationResult.Fail("Use a ativação online para validar uma licença comercial.");
        }

        public async Task<LicenseValidationResult> ActivateOnlineAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            // Blank keys are rejected before any network call.
            if (string.IsNullOrWhiteSpace(licenseKey)) return LicenseValidationResult.Fail("Digite o código da licença.");
            try
            {
                // The key is trimmed and upper-cased so the request and the later echo comparison
                // use the same form.
                var request = new ActivateRequest(NormalizeKey(licenseKey), DeviceId);
                // Tick count taken before the request is handed to the license clock together with
                // the server's validation time.
                var requestStarted = Environment.TickCount64;
                using var response = await _http.PostAsJsonAsync(new Uri(new Uri(_apiBaseUrl), "api/v1/licenses/activate"), request, cancellationToken);
                var payload = await response.Content.ReadFromJsonAsync<LicenseApiResponse>(cancellationToken: cancellationToken);
                // An unsuccessful answer is reported with the server's own message before any
                // signature check, so rejection texts reach the user.
                if (payload is null || !payload.Success) return LicenseValidationResult.Fail(payload?.Message ?? "Não foi possível validar a licença.");
                // The answer must carry a success status and a valid signature and must echo
                // exactly this device and the normalized key; otherwise nothing is saved.
                if (!response.IsSuccessStatusCode || !VerifySignature(payload) || payload.DeviceId != DeviceId || payload.LicenseKey != NormalizeKey(licenseKey))
                    return LicenseValidationResult.Fail("A resposta do servidor não pôde ser verificada com segurança.");
                // ActivatedAtUtc comes from the local clock, while LastValidatedAtUtc comes from
                // the signed server time.
                var license = new LicenseInfo
                {
                    LicenseKey = payload.LicenseKey,
                    CustomerName = payload.CustomerName,
                    Plan = payload.Plan,
                    ExpiresAtUtc = payload.ExpiresAtUtc,
                    DeviceId = payload.DeviceId,
                    ActivatedAtUtc = DateTime.UtcNow,
                    LastValidatedAtUtc = payload.ValidatedAtUtc
                };
                // The clock is advanced before LastObservedAtUtc is read, so the saved record
                // reflects the accepted server time.
                _licenseClock.Accept(payload.ValidatedAtUtc, requestStarted);
                license.LastObservedAtUtc = _licenseClock.UtcNow;
                SaveLicense(license);
                return LicenseValidationResult.Ok(license.CustomerName, license.Plan, license.ExpiresAtUtc, DeviceId, payload.Message);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
            {
                // Network failures, timeouts, cancellation and a malformed base URL end here
                // without saving a license.
                return LicenseValidationResult.Fail("Não foi possível conectar ao servidor de licenças. Verifique sua internet e tente novamente.");
            }
        }

        /// <summary>
        /// Revalidates the stored license; with no license but a stored trial, it re-runs the trial
        /// check instead.
        /// </summary>
        public async Task<LicenseValidationResult> ValidateOnlineAsync(CancellationToken cancellationToken = default)
        {
            var license = _currentLicense;
            if (license is null)
            {
                if (_currentTrial is not null) return await StartTrialOnlineAsync(cancellationToken);
                return LicenseValidationResult.Fail("Ative uma licença ou inicie o teste grátis. A consulta aos seus dados permanece disponível.");
            }

            try
            {
                // The current clock reading is saved before contacting the server, so the observed
                // time persists even when the request fails.
                license.LastObservedAtUtc = _licenseClock.UtcNow;
                SaveLicense(license);
                var request = new ActivateRequest(license.LicenseKey, DeviceId);
                var requestStarted = Environment.TickCount64;
                using var response = await _http.PostAsJsonAsync(new Uri(new Uri(_apiBaseUrl), "api/v1/licenses/validate"), request, cancellationToken);
                var payload = await response.Content.ReadFromJsonAsync<LicenseApiResponse>(cancellationToken: cancellationToken);
                // A 400 with an unsuccessful body counts as a definite rejection. The license is
                // flagged and kept on disk, which makes IsActivated false until a later successful
                // validation clears the flag.
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest && payload is not null && !payload.Success)
                {
                    license.ServerRejected = true;
                    SaveLicense(license);
                    return LicenseValidationResult.Fail(payload.Message);
                }
                // Any other failure, such as a 5xx answer or a bad signature, leaves the stored
                // license unchanged.
                if (!response.IsSuccessStatusCode || payload is null || !payload.Success || payload.DeviceId != DeviceId || payload.LicenseKey != license.LicenseKey || !VerifySignature(payload))
                    return LicenseValidationResult.Fail("Não foi possível verificar a licença no servidor.");
                license.ServerRejected = false;
                _licenseClock.Accept(payload.ValidatedAtUtc, requestStarted);
                license.LastObservedAtUtc = _licenseClock.UtcNow;
                license.LastValidatedAtUtc = payload.ValidatedAtUtc;
                // Expiry is taken from the server, so a change made on the server side replaces
                // the local value.
                license.ExpiresAtUtc = payload.ExpiresAtUtc;
                SaveLicense(license);
                return LicenseValidationResult.Ok(license.CustomerName, license.Plan, license.ExpiresAtUtc, DeviceId, payload.Message);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
            {
                // Connection errors, timeouts, unreadable JSON and file errors all keep the local
                // license as it was.
                return LicenseValidationResult.Fail("Servidor indisponível. A licença local foi preservada.");
            }
        }

        public async Task<LicenseValidationResult> StartTrialOnlineAsync(CancellationToken cancellationToken = default)
        {
            // Held for the whole request and released in finally, so a second caller waits until
            // the first has saved its trial.
            await _trialLock.WaitAsync(cancellationToken);
            try
            {
                var baseUri = new Uri(_apiBaseUrl);
                // Trial sessions are refused over plain HTTP except for loopback addresses.
                if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback) return LicenseValidationResult.Fail("O teste grátis requer um servidor HTTPS. Atualize a configuração do servidor.");
                // A fresh 32-byte random nonce (64 hex characters) must come back inside the
                // signed payload, so a signed answer carrying another nonce fails.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var started = Environment.TickCount64;
                // The linked source combines the caller's token with a 15-second limit; either one
                // cancels both the request and the body read.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                using var response = await _http.PostAsJsonAsync(new Uri(baseUri, "api/v1/licenses/trial/session"), new { deviceId = DeviceId, nonce }, timeout.Token);
                var payload = await response.Content.ReadFromJsonAsync<TrialSessionResponse>(cancellationToken: timeout.Token);
                // The signed object is rebuilt with Success fixed to true and properties in this
                // exact order. VerifyPayload serializes them in declaration order, so any
                // reordering or renaming changes the bytes being verified.
                if (!response.IsSuccessStatusCode || payload is null || payload.Nonce != nonce || payload.DeviceId != DeviceId || !VerifyPayload(new { Success = true, payload.DeviceId, payload.Nonce, payload.StartedAtUtc, payload.ExpiresAtUtc, payload.ServerTimeUtc }, payload.Signature))
                {
                    // On any verification failure the trial clock is cleared, so IsTrialActive
                    // turns false instead of keeping an earlier session.
                    _trialClock.Clear();
                    return LicenseValidationResult.Fail("Não foi possível verificar o teste grátis com segurança. Atualize o servidor.");
                }
                var trial = new TrialInfo { DeviceId = DeviceId, StartedAtUtc = payload.StartedAtUtc, ExpiresAtUtc = payload.ExpiresAtUtc, ServerTimeUtcAtStart = payload.ServerTimeUtc };
                // The trial is saved first, then the clock is set from server time and expiry; the
                // IsTrialActive check below depends on both.
                SaveTrial(trial); _trialClock.Accept(payload.ServerTimeUtc, payload.ExpiresAtUtc, started);
                // Even a verified answer fails here when IsTrialActive is false, for instance when
                // the server's expiry has already passed or a license is loaded.
                return IsTrialActive ? LicenseValidationResult.Ok("Teste grátis", "Teste 7 dias", trial.ExpiresAtUtc, DeviceId, "Teste grátis validado pelo servidor.") : LicenseValidationResult.Fail("O teste grátis deste computador já expirou.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or JsonException or IOException)
            {
                // Without a verified answer the trial clock keeps its previous state and nothing
                // is saved.
                return LicenseValidationResult.Fail("Conecte-se à internet para validar o teste grátis. O prazo não é prorrogado sem conexão.");
            }
            finally { _trialLock.Release(); }
        }

        /// <summary>
        /// Checks an RSA SHA-256 PKCS#1 signature over the UTF-8 JSON of the object, serialized
        /// with default options (PascalCase names, declaration order). A malformed key, a missing
        /// signature or bad Base64 yields false instead of throwing.
        /// </summary>
        internal static bool VerifyPayload(object payload, string signature)
        {
            try
            {
                using var rsa = RSA.Create(); rsa.ImportFromPem(PublicKeyPem);
                var json = JsonSerializer.SerializeToUtf8Bytes(payload);
                return rsa.VerifyData(json, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch { return false; }
        }

        /// <summary>
        /// The server call comes first, and a failed status or network error throws, leaving the
        /// local license in place. With no license, only local state is cleared.
        /// </summary>
        public async Task DeactivateOnlineAsync(CancellationToken cancellationToken = default)
        {
            if (_currentLicense is not null)
            {
                var request = new ActivateRequest(_currentLicense.LicenseKey, DeviceId);
                using var response = await _http.PostAsJsonAsync(new Uri(new Uri(_apiBaseUrl), "api/v1/licenses/deactivate"), request, cancellationToken);
                response.EnsureSuccessStatusCode();
            }
            Deactivate();
        }

        /// <summary>
        /// Clears only the license; the trial file and device ID stay. A failed delete is ignored,
        /// so the file would load again at the next startup.
        /// </summary>
        public void Deactivate()
        {
            _currentLicense = null;
            try { if (File.Exists(_licenseFile)) File.Delete(_licenseFile); } catch { /* best effort */ }
        }

        /// <summary>
        /// Rebuilds the signed license fields in a fixed order and verifies them the same way as
        /// VerifyPayload; Success and Message are not part of the signed data.
        /// </summary>
        private bool VerifySignature(LicenseApiResponse response)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyPem);
                var payload = new
                {
                    LicenseKey = response.LicenseKey,
                    CustomerName = response.CustomerName,
                    Plan = response.Plan,
                    ExpiresAtUtc = response.ExpiresAtUtc,
                    MaxDevices = response.MaxDevices,
                    ActiveDevices = response.ActiveDevices,
                    DeviceId = response.DeviceId,
                    ValidatedAtUtc = response.ValidatedAtUtc
                };
                // Default serializer options keep PascalCase names and ISO 8601 dates, so the
                // server must sign exactly this JSON.
                var json = JsonSerializer.Serialize(payload);
                var data = Encoding.UTF8.GetBytes(json);
                var signature = Convert.FromBase64String(response.Signature);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// CurrentUser DPAPI scope means the file only decrypts for the same Windows user; a
        /// corrupt file, another user or another device's record all load as no license.
        /// </summary>
        private LicenseInfo? LoadLicense()
        {
            if (!File.Exists(_licenseFile)) return null;
            try
            {
                var encrypted = File.ReadAllBytes(_licenseFile);
                var decrypted = ProtectedData.Unprotect(encrypted, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
                var values = JsonSerializer.Deserialize<LicenseInfo>(decrypted);
                if (values is null || !string.Equals(values.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase)) return null;
                return values;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes before updating the cache, so if encryption or the write throws, _currentLicense
        /// keeps its previous value.
        /// </summary>
        private void SaveLicense(LicenseInfo license)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(license);
            var encrypted = ProtectedData.Protect(json, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_licenseFile, encrypted);
            _currentLicense = license;
        }

        /// <summary>
        /// Same rules as LoadLicense, applied to the trial record.
        /// </summary>
        private TrialInfo? LoadTrial()
        {
            if (!File.Exists(_trialFile)) return null;
            try
            {
                var encrypted = File.ReadAllBytes(_trialFile);
                var decrypted = ProtectedData.Unprotect(encrypted, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
                var values = JsonSerializer.Deserialize<TrialInfo>(decrypted);
                if (values is null || !string.Equals(values.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return values;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites any earlier trial file and updates the cached trial only after the write
        /// succeeds.
        /// </summary>
        private void SaveTrial(TrialInfo trial)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(trial);
            var encrypted = ProtectedData.Protect(json, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_trialFile, encrypted);
            _currentTrial = trial;
        }

        /// <summary>
        /// Verifies a trial answer over Success, device and the three timestamps in this order,
        /// with no nonce in the signed data.
        /// </summary>
        private bool VerifyTrialSignature(TrialApiResponse response)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyPem);
                var payload = new
                {
                    Success = true,
                    response.DeviceId,
                    response.StartedAtUtc,
                    response.ExpiresAtUtc,
                    response.ServerTimeUtc
                };
                var json = JsonSerializer.Serialize(payload);
                var data = Encoding.UTF8.GetBytes(json);
                var signature = Convert.FromBase64String(response.Signature);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers a SHA-256 of the Windows MachineGuid, 64 uppercase hex characters shared by all
        /// users of the machine; otherwise it uses a stored or newly generated random ID.
        /// </summary>
        private string GetOrCreateDeviceId()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                var machineGuid = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(machineGuid))
                {
                    return Sha256(machineGuid);
                }
            }
            catch
            {
                // Fallback below.
            }

            var idFile = Path.Combine(_folder, "device.id");
            try
            {
                if (File.Exists(idFile))
                {
                    // An existing file is returned as stored, without hashing it again.
                    var existing = File.ReadAllText(idFile).Trim();
                    if (!string.IsNullOrWhiteSpace(existing))
                    {
                        return existing;
                    }
                }

                // Hashing a random GUID keeps the ID in the same 64-hex-character form as the
                // registry path.
                var seed = Guid.NewGuid().ToString("N");
                var digest = Sha256(seed);
                File.WriteAllText(idFile, digest);
                return digest;
            }
            catch
            {
                // Last resort when the ID file cannot be read or written; this ID changes whenever
                // the machine name or OS version string changes.
                return Sha256(Environment.MachineName + "|" + Environment.OSVersion.VersionString);
            }
        }

        /// <summary>
        /// Forces exactly one trailing slash so relative routes append to the base path. A base
        /// ending in /lic becomes /lic/, and the route resolves to /lic/api/v1/...; without the
        /// slash, Uri resolution would drop the lic segment.
        /// </summary>
        private string LoadApiBaseUrl()
        {
            var envValue = Environment.GetEnvironmentVariable("AGILIZA_LICENSE_API");
            if (!string.IsNullOrWhiteSpace(envValue))
            {
                return envValue.TrimEnd('/') + "/";
            }

            return LicenseApiOptions.ConfiguredBaseUrl;
        }

        private static string Sha256(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            var digest = SHA256.HashData(bytes);
            return Convert.ToHexString(digest);
        }

        /// <summary>
        /// For example, " ab-12 " becomes "AB-12".
        /// </summary>
        private static string NormalizeKey(string value)
        {
            return value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Body for activate, validate and deactivate; PostAsJsonAsync uses web defaults, so the
        /// property names go out in camelCase.
        /// </summary>
        private sealed record ActivateRequest(string LicenseKey, string DeviceId);
        /// <summary>
        /// Read with web defaults, so JSON names match case-insensitively; a missing Signature
        /// makes VerifyPayload return false.
        /// </summary>
        private sealed record TrialSessionResponse(string DeviceId, string Nonce, DateTime StartedAtUtc, DateTime ExpiresAtUtc, DateTime ServerTimeUtc, string Signature);
        /// <summary>
        /// Success and Message steer the error paths, while the remaining fields feed
        /// VerifySignature and the echo checks.
        /// </summary>
        private sealed record LicenseApiResponse(
            bool Success,
            string Message,
            string LicenseKey,
            string CustomerName,
            string Plan,
            DateTime? ExpiresAtUtc,
            int MaxDevices,
            int ActiveDevices,
            string DeviceId,
            DateTime ValidatedAtUtc,
            string Signature);
        private sealed record TrialApiResponse(
            bool Success,
            string Message,
            DateTime StartedAtUtc,
            DateTime ExpiresAtUtc,
            string DeviceId,
            DateTime ServerTimeUtc,
            string Signature);
    }
}
