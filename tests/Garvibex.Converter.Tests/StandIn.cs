/*
 * Hosts the BackendStandIn web app in-process for tests, with one account, a two-entry mapping
 * catalog and optional update settings written to a JSON file in a temporary folder. Start builds
 * and starts the app; DisposeAsync stops it and then deletes the folder, so tests that put package
 * files there must be done with them first.
 */
using System.Text.Json;
using Garvibex.Converter.Backend;
using Microsoft.AspNetCore.Builder;

namespace Garvibex.Converter.Tests;

/// <summary>
/// The backend stand-in of stubs/Backend, hosted by the test on a free loopback port with a
/// settings file of the test's own.
/// </summary>
internal sealed class StandIn : IAsyncDisposable
{
    public const string Email = "ana@cliente.test";
    public const string Password = "senha-forte";

    private readonly WebApplication app;

    private StandIn(WebApplication app, string folder)
    {
        this.app = app;
        Folder = folder;
        // Port 0 lets the system pick a free port; Urls is read after StartAsync so it shows the
        // bound port, and the trailing slash makes relative request paths resolve under it.
        Endpoint = new Uri(app.Urls.First() + "/");
    }

    public Uri Endpoint { get; }

    public string Folder { get; }

    public static async Task<StandIn> Start(string? mfaCode = null, string? updateVersion = null, string? package = null)
    {
        var folder = Directory.CreateTempSubdirectory("garvibex-backend-").FullName;
        var settings = new
        {
            account = new { email = Email, password = Password, mfaCode, environment = "Demo", userId = 42, companies = new[] { new { id = 1, nome = "Matriz" }, new { id = 2, nome = "Filial" } } },
            catalog = new[] { new { sourceTable = "CLIENTES", destination = "pessoas", mode = "Conditional" }, new { sourceTable = "BANCOS", destination = "bancos", mode = "Reference" } },
            update = new { version = updateVersion, package },
        };
        var file = Path.Combine(folder, "backend.json");
        File.WriteAllText(file, JsonSerializer.Serialize(settings));
        var app = BackendStandIn.Create(["--settings", file, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StandIn(app, folder);
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
