/*
 * Runs LicenseService against an HttpListener on loopback that refuses every request with a 400
 * JSON body and records each request path. The service's data folder sits under a temporary config
 * folder. The tests check that refused activations and trials leave no state and no files behind,
 * and that blank input or an empty store is answered without any request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto.Tests;

// LicenseService reads its server and data folder from the environment, so these tests share one
// class and run one at a time.
public sealed class LicenseServiceTests : IDisposable
{
    private const string Refusal = "Este servidor não concede licenças.";
    private readonly TempFolder _config = new();
    private readonly HttpListener _server = new();
    private readonly List<string> _requests = new();

    public LicenseServiceTests()
    {
        // A refusing licence server on loopback, as the stand-in in stubs/ answers.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the system pick a free port, which is read and then freed for the
        // HttpListener.
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(url);
        _server.Start();
        // Every request is recorded by path and answered alike, whatever the route.
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                var context = await _server.GetContextAsync();
                lock (_requests) _requests.Add(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($$"""{"success":false,"message":"{{Refusal}}"}"""));
                context.Response.Close();
            }
        });
        // Points the service at this listener and its data at the temporary folder; Dispose clears
        // both variables.
        Environment.SetEnvironmentVariable("AGILIZA_LICENSE_API", url);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config.Path);
    }

    public void Dispose()
    {
        _server.Close();
        Environment.SetEnvironmentVariable("AGILIZA_LICENSE_API", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        _config.Dispose();
    }

    /// <summary>
    /// Folder checked for license.dat and trial.dat under the temporary config folder.
    /// </summary>
    private string DataFolder => Path.Combine(_config.Path, "ExpansorDeTexto");

    [Fact]
    public async Task ARefusedKeyIsNotStoredAndABlankOneIsNotSent()
    {
        var service = new LicenseService();

        // A blank key is answered locally: the message asks for a code and no request is made.
        var blank = await service.ActivateOnlineAsync("   ");
        Assert.Equal("Digite o código da licença.", blank.Message);
        Assert.Empty(_requests);

        var result = await service.ActivateOnlineAsync(" abcd-1234 ");
        Assert.False(result.Success);
        // The server's refusal text is passed through as the result's Message.
        Assert.Equal(Refusal, result.Message);
        // Exactly one request reached the server, on the activate route.
        Assert.Equal(["/api/v1/licenses/activate"], _requests);
        Assert.False(service.IsActivated);
        Assert.Null(service.CurrentLicense);
        // Nothing is written to disk for a refused key.
        Assert.False(File.Exists(Path.Combine(DataFolder, "license.dat")));
    }

    [Fact]
    public async Task ARefusedTrialStaysInactive()
    {
        var service = new LicenseService();

        var result = await service.StartTrialOnlineAsync();

        Assert.False(result.Success);
        // Starting a trial posts to the trial/session route only.
        Assert.Equal(["/api/v1/licenses/trial/session"], _requests);
        Assert.False(service.IsTrialActive);
        Assert.Null(service.CurrentTrial);
        Assert.False(File.Exists(Path.Combine(DataFolder, "trial.dat")));
    }

    [Fact]
    public async Task WithNothingStoredValidationAsksForALicenceOrTrial()
    {
        var result = await new LicenseService().ValidateOnlineAsync();

        Assert.False(result.Success);
        Assert.StartsWith("Ative uma licença ou inicie o teste grátis.", result.Message);
        // With no stored license or trial, the service answers without contacting the server.
        Assert.Empty(_requests);
    }
}
