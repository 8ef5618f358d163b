// Stand-in for the vendor's licence and support server, so that the program can run against a
// server on this machine. It grants no licence and no trial, signs nothing and holds no key; it
// stores the problem reports it receives, one JSON line each, in the file named by the setting
// ReportsFile (relatos.jsonl in the working folder by default).
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var reportsFile = app.Configuration["ReportsFile"] ?? "relatos.jsonl";
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var reportsLock = new object();

foreach (var route in new[] { "activate", "validate", "deactivate", "trial/session" })
    app.MapPost("/api/v1/licenses/" + route, () => Results.BadRequest(new
    {
        success = false,
        message = "Este servidor de testes não concede licenças nem testes grátis."
    }));

app.MapPost("/api/v1/reports", (Report report) =>
{
    if ((report.Description?.Trim().Length ?? 0) < 5)
        return Results.BadRequest(new { success = false, message = "Descreva o problema com pelo menos 5 caracteres." });
    lock (reportsLock)
    {
        // A retry comes with the requestId of a report already stored.
        var stored = File.Exists(reportsFile) && File.ReadLines(reportsFile)
            .Any(line => JsonSerializer.Deserialize<Report>(line, json)?.RequestId == report.RequestId);
        if (!stored) File.AppendAllText(reportsFile, JsonSerializer.Serialize(report, json) + Environment.NewLine);
    }
    return Results.Ok(new { success = true, message = "Relato recebido." });
});

app.Run();

record Report(Guid RequestId, string? Description, string? DeviceId, string? LicenseKey, string? AppVersion);
