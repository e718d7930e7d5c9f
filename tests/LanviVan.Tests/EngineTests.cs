/*
 * Runs the clamd-facing parts of the engine against a live clamd. It checks FileScanner verdicts
 * and quarantine, how clamd version and error replies are parsed, signature updates through
 * EngineManager, and an agent that starts and stops its own clamd. Each test gets its own data
 * folder from TestEnv.Data, optionally with edited settings, so history and quarantine start
 * empty. Tests that use the shared clamd call TestEnv.EnsureClamd first. The managed-engine test
 * instead picks a free port and lets the agent write clamd.conf and launch the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using LanviVan.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanviVan.Tests;

public class EngineTests
{
    /// <summary>
    /// Builds a FileScanner by hand from one AppPaths, shared by settings, history and quarantine.
    /// A detection made through the scanner can then be checked through the returned history and
    /// quarantine objects. The optional change goes to TestEnv.Data, which is how the offline case
    /// moves the client to port 1.
    /// </summary>
    private static (FileScanner Scanner, AppPaths Paths, HistoryStore History, QuarantineManager Quarantine) Scanner(Action<AvSettings>? change = null)
    {
        TestEnv.EnsureClamd();
        var paths = TestEnv.Data(change);
        var history = new HistoryStore(paths);
        var quarantine = new QuarantineManager(paths);
        return (new FileScanner(new SettingsStore(paths), paths, quarantine, history, new EventHub()), paths, history, quarantine);
    }

    [Fact]
    public async Task FileScanner_MapsClamdReplies_CleanInfectedAndError()
    {
        var (scanner, _, history, quarantine) = Scanner();
        var dir = TestEnv.Scratch();
        File.WriteAllText(Path.Combine(dir, "limpio.txt"), "hola");
        File.WriteAllText(Path.Combine(dir, "eicar.com"), TestEnv.Eicar);

        Assert.Equal(ScanVerdict.Clean, (await scanner.ScanAsync(Path.Combine(dir, "limpio.txt"), ScanSource.Manual)).Verdict);
        // An infected file does not stay in place: it leaves its folder, the single quarantine
        // entry has the id the scan result reports, and history records the action as quarantined.
        var hit = await scanner.ScanAsync(Path.Combine(dir, "eicar.com"), ScanSource.Manual);
        Assert.Equal(ScanVerdict.Infected, hit.Verdict);
        Assert.Equal(TestEnv.EicarSignature, hit.Signature);
        Assert.False(File.Exists(Path.Combine(dir, "eicar.com")));
        Assert.Equal(hit.QuarantineId, Assert.Single(quarantine.List()).Id);
        Assert.Equal("En cuarentena", Assert.Single(history.Detections()).Action);

        // Parse is checked on a raw reply. The trailing ERROR marker gives the Error verdict, and
        // the text before it, without the marker, becomes the message.
        var error = ClamdClient.Parse("INSTREAM size limit exceeded. ERROR");
        Assert.Equal((ScanVerdict.Error, "INSTREAM size limit exceeded."), (error.Verdict, error.Error));

        // Sin clamd escuchando, el escaneo no lanza: responde Error.
        var (offline, _, _, _) = Scanner(s => s.ClamdPort = 1);
        Assert.Equal(ScanVerdict.Error, (await offline.ScanAsync(Path.Combine(dir, "limpio.txt"), ScanSource.Manual)).Verdict);
    }

    [Fact]
    public void Status_ParsesVersionAndSignatureDate()
    {
        // The reply is split on its slashes: "ClamAV 1.4.6" and "27480" form Version, and the
        // third part is read as the signature date, here 7 December 2026 at 09:00.
        var s = EngineManager.Parse("ClamAV 1.4.6/27480/Mon Dec  7 09:00:00 2026");
        Assert.Equal("ClamAV 1.4.6/27480", s.Version);
        Assert.Equal(new DateTime(2026, 12, 7, 9, 0, 0), s.SignatureDate?.DateTime);
        Assert.True(s.Online);
        // With no date part the reply still parses, but SignatureDate stays null.
        Assert.Null(EngineManager.Parse("ClamAV 1.4.6").SignatureDate);
    }

    [Fact]
    public async Task Update_WithExtrasOff_WithdrawsPacksAndReloads()
    {
        TestEnv.EnsureClamd();
        // Extra packs are switched off, so the update should delete the pack planted below, raise
        // SignaturesChanged once and report the update.
        var paths = TestEnv.Data(s => s.ExtraSignatures = false);
        var history = new HistoryStore(paths);
        var engine = new EngineManager(new SettingsStore(paths), paths, history, new EventHub(),
            new ExtraSignatures(paths, history, NullLogger<ExtraSignatures>.Instance), NullLogger<EngineManager>.Instance);
        // A pack file the update is expected to withdraw because extras are off.
        File.WriteAllText(Path.Combine(paths.Signatures, "badmacro.ndb"), "Prueba.Otro:0:*:6162636465666768\n");
        var changed = 0;
        engine.SignaturesChanged += () => changed++;

        Assert.Equal("Firmas actualizadas", await engine.UpdateAsync(manual: true, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(paths.Signatures, "badmacro.ndb")));
        Assert.Equal(1, changed);
        Assert.True(engine.Status().Online);   // recargado y vuelto a consultar
        // A second update has nothing to change, so it gives the up-to-date message and the
        // counter stays at 1.
        Assert.Equal("Las firmas ya estaban al día", await engine.UpdateAsync(manual: true, CancellationToken.None));
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task ManagedEngine_StartsClamdFromPath_ScansAndEndsWithTheAgent()
    {
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped right
        // away so the managed clamd can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Process? clamd;
        using (var agent = new AgentFactory(s => { s.ManagedEngine = true; s.ClamdPort = port; }))
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "prueba.ndb"), Path.Combine(agent.Paths.Signatures, "prueba.ndb"));
            var api = agent.Api();
            var engine = agent.Services.GetRequiredService<EngineManager>();
            // No engine folder exists in the agent's data, so the clamd that comes up has to be
            // the one found on PATH.
            Assert.False(Directory.Exists(engine.EngineDir));
            var conf = Path.Combine(agent.Paths.EngineConfig, "clamd.conf");
            Assert.True(await TestEnv.WaitUntil(() => engine.Status().Online, 60));
            Assert.Contains($"TCPSocket {port}", File.ReadAllLines(conf));
            // el clamd que arrancó el agente, por su línea de órdenes
            clamd = Process.GetProcessesByName("clamd").SingleOrDefault(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(conf));
            Assert.NotNull(clamd);

            var file = Path.Combine(TestEnv.Scratch(), "eicar.com");
            File.WriteAllText(file, TestEnv.Eicar);
            // The scan goes through the HTTP API, so this proves the managed clamd answers real
            // scans.
            var r = await (await api.PostAsJsonAsync("/api/scan/file", new { path = file })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(("Infected", TestEnv.EicarSignature), (r.GetProperty("verdict").GetString(), r.GetProperty("signature").GetString()));
        }
        // Disposing the agent at the end of the using block must bring its clamd down within ten
        // seconds.
        Assert.True(clamd.WaitForExit(10_000));
    }
}
