using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using VibeVac.Windows;
using Xunit;

namespace VibeVac.Tests;

// Rules updates and cleanup support requests, through the engine, against the stand-in VibeVac server on a free loopback port.
public sealed class ServerTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("vibevac-server-").FullName;
    readonly Process server;
    readonly EngineHome engine;

    public ServerTests()
    {
        // Only a literal "version": 1 in the bundled file is raised. If the file spells it any
        // other way, the served rules stay at version 1 and the update tests fail.
        var rules = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rules.json")).Replace("\"version\": 1", "\"version\": 2");
        File.WriteAllText(Path.Combine(folder, "rules.json"), rules);
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once so the
        // server can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "VibeVacServer.dll"), port.ToString(), Path.Combine(folder, "rules.json"), Path.Combine(folder, "requests") })
            start.ArgumentList.Add(argument);
        server = Process.Start(start)!;
        // Blocks until the server prints its listening line, which it prints after its listener
        // has started, so the engine's first request finds the server up.
        server.StandardOutput.ReadLine();
        engine = new EngineHome($"http://127.0.0.1:{port}");
    }

    public void Dispose()
    {
        engine.Dispose();
        server.Kill();
        server.Dispose();
        Directory.Delete(folder, true);
    }

    Task<RulesResult> CheckRulesAsync(bool update) => engine.Core.CallAsync<RulesResult>(new { op = "rules", update });

    [Fact]
    public async Task NewerRulesAreSavedAndUsedByTheNextScan()
    {
        // The first check downloads version 2 over the bundled version 1. The second finds the
        // saved copy already at version 2.
        Assert.Equal(new RulesResult(2, "updated"), await CheckRulesAsync(true));
        Assert.Equal(new RulesResult(2, "current"), await CheckRulesAsync(true));
        Assert.Equal(2, (await engine.ScanAsync("")).RulesVersion);

        // With the server gone, a check without update still answers from the saved rules, while a
        // check that asks to update is refused.
        server.Kill();
        server.WaitForExit();
        Assert.Equal(new RulesResult(2, "current"), await CheckRulesAsync(false));
        await Assert.ThrowsAsync<CoreRequestException>(() => CheckRulesAsync(true));
    }

    [Fact]
    public async Task ASuggestionGoesOutWithTheFolderHomeRelative()
    {
        var id = Guid.NewGuid().ToString("D");
        var folderPath = Path.Combine(engine.Home, "code", "web");

        // The folder is sent as an absolute path, and the kept request shows it rewritten relative
        // to the home folder as ~/code/web.
        var reply = await engine.Core.CallAsync<SuggestionReply>(new { op = "suggest", name = "Zed", id, os = "10.0.19045", path = folderPath, bytes = 5002L });

        Assert.Equal(id, reply.Id);
        // The server names each kept request after its id in D format, the same format sent here.
        using var kept = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "requests", id + ".json")));
        Assert.Equal("~/code/web", kept.RootElement.GetProperty("path").GetString());
        Assert.Equal("Zed", kept.RootElement.GetProperty("name").GetString());
    }

    [Fact]
    public async Task WithoutAServerSetRulesAndSuggestionsAreRefused()
    {
        // Passing no server clears VIBEVAC_SERVER, so this second engine has no server to call.
        using var unset = new EngineHome();

        await Assert.ThrowsAsync<CoreRequestException>(() => unset.Core.CallAsync<RulesResult>(new { op = "rules", update = true }));
        await Assert.ThrowsAsync<CoreRequestException>(() => unset.Core.CallAsync<SuggestionReply>(new { op = "suggest", name = "Zed", id = Guid.NewGuid().ToString("D"), os = "10" }));
    }
}
