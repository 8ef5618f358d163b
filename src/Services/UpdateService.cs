/*
 * Checks a license API for a newer signed release and, on request, downloads and starts its
 * installer. CheckAsync returns a release only if the nonce, the fields, the version and the
 * signature all pass. InstallAsync downloads that release, enforces its size and hash, and runs
 * it. Both return null or false on failure instead of throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ExpansorDeTexto.Services;

public static class UpdateService
{
    public sealed record Release(string Version, string Url, string Sha256, long Size, string? Notes, string Nonce, string Signature);

    public static async Task<Release?> CheckAsync()
    {
        try
        {
            // The environment variable, when set, overrides the configured URL. Adding a trailing
            // slash makes the relative path below append to the base instead of replacing its last
            // segment.
            var apiUrl = Environment.GetEnvironmentVariable("AGILIZA_LICENSE_API") ?? LicenseApiOptions.ConfiguredBaseUrl;
            var baseAddress = new Uri(apiUrl.TrimEnd('/') + "/");
            if (baseAddress.Scheme != "https") return null;
            // Redirects are disabled, so a 3xx answer is not a success status and the check
            // returns null.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };
            // Thirty-two random bytes give a 64-character hex nonce. The response must echo it, so
            // an earlier stored response does not match.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            using var result = await http.GetAsync(new Uri(baseAddress, "api/v1/updates/latest?nonce=" + nonce), HttpCompletionOption.ResponseHeadersRead);
            // Without a Content-Length header the size comparison is false, so the response is
            // still read and capped by the loop below.
            if (!result.IsSuccessStatusCode || result.StatusCode == System.Net.HttpStatusCode.NoContent || result.Content.Headers.ContentLength > 65536) return null;
            using var timer = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await using var source = await result.Content.ReadAsStreamAsync(timer.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[4096];
            int count;
            while ((count = await source.ReadAsync(chunk, timer.Token)) > 0)
            {
                // Stops at 64 KiB even when the header understated or omitted the length.
                if (buffer.Length + count > 65536) return null;
                buffer.Write(chunk, 0, count);
            }
            var release = JsonSerializer.Deserialize<Release>(buffer.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A Sha256 of 63 characters, a Size of 0, an http URL or a version equal to the
            // running assembly's each gives null. The signature covers every field except itself.
            if (release is null || release.Nonce != nonce || release.Size is < 1 or > 500_000_000 || release.Sha256.Length != 64 ||
                !release.Sha256.All(Uri.IsHexDigit) || !Version.TryParse(release.Version, out var remote) || remote <= typeof(UpdateService).Assembly.GetName().Version ||
                !Uri.TryCreate(release.Url, UriKind.Absolute, out var update) || update.Scheme != "https" || !LicenseService.VerifyPayload(new { release.Version, release.Url, release.Sha256, release.Size, release.Notes, release.Nonce }, release.Signature))
                return null;
            return release;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns true once the installer process has started. On any failure the partly or fully
    /// downloaded file is deleted.
    /// </summary>
    public static async Task<bool> InstallAsync(Release release, IProgress<string> progress)
    {
        string? file = null;
        try
        {
            progress.Report("Baixando…");
            var url = new Uri(release.Url);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Abrevio", "Updates");
            Directory.CreateDirectory(folder);
            // A fresh GUID name combined with FileMode.CreateNew means an existing file is never
            // overwritten.
            file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".exe");
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
            using var result = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            result.EnsureSuccessStatusCode();
            using var timer = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            await using (var source = await result.Content.ReadAsStreamAsync(timer.Token))
            await using (var destination = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, timer.Token)) > 0)
                {
                    total += read;
                    // The total is checked on every chunk, so a server sending more than the
                    // declared size is cut off before the excess is written.
                    if (total > release.Size) throw new InvalidDataException("Tamanho de atualização inválido.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), timer.Token);
                }
                if (total != release.Size) throw new InvalidDataException("Download incompleto.");
            }
            progress.Report("Verificando…");
            await VerifyFileAsync(file, release.Size, release.Sha256);
            progress.Report("Instalando…");
            var process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, Arguments = "/SP- /SILENT /NORESTART /ABREVIOUPDATE=1 /WAITPID=" + Environment.ProcessId });
            if (process is null) throw new IOException("Não foi possível iniciar o instalador.");
            process.Dispose();
            // Clearing file keeps the finally block from deleting the installer that the new
            // process is using.
            file = null;
            return true;
        }
        catch { return false; }
        finally { if (file is not null) try { File.Delete(file); } catch { } }
    }

    /// <summary>
    /// Throws InvalidDataException on a length or hash mismatch. The comparison ignores case
    /// because ToHexString emits uppercase.
    /// </summary>
    public static async Task VerifyFileAsync(string file, long size, string sha256)
    {
        await using var stream = File.OpenRead(file);
        if (stream.Length != size || !Convert.ToHexString(await SHA256.HashDataAsync(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A integridade do instalador não foi confirmada.");
    }
}
