/*
 * Drives the agent through its HTTP API the way a client would: scan jobs with rejection, conflict
 * and cancel, the status posture, quarantine restore and delete, settings writes, and the
 * --limpiar cleanup entry point. Scans run in the background after the POST returns. Results are
 * therefore read only after polling /api/status until currentScan is null. Each test uses its own
 * AgentFactory host. The cleanup test touches the real /etc/hosts and a real /home folder, saving
 * and putting both back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviVan.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanviVan.Tests;

/// <summary>Los trabajos de la API y de los componentes cuyo código ya estaba, tal como los une Program.</summary>
public class JobsTests
{
    private static async Task<JsonElement> Get(HttpClient api, string url) => await api.GetFromJsonAsync<JsonElement>(url);

    private static async Task<JsonElement> Finished(HttpClient api)
    {
        // currentScan queda en null cuando el trabajo terminó del todo (historial incluido).
        Assert.True(await TestEnv.WaitUntil(() => Get(api, "/api/status").Result.GetProperty("currentScan").ValueKind == JsonValueKind.Null));
        // Read only after the wait, so /api/scan/current returns the job that just ended, with its
        // counters and status final.
        return await Get(api, "/api/scan/current");
    }

    [Fact]
    public async Task Scans_CustomFullAndQuick_WithConflictBadPathsAndCancel()
    {
        using var agent = new AgentFactory();
        var api = agent.Api();
        var dir = TestEnv.Scratch();
        // Three clean files plus one infected file give the 4 files scanned and 1 threat expected
        // below.
        for (var i = 0; i < 3; i++) File.WriteAllText(Path.Combine(dir, $"f{i}.txt"), "limpio " + i);
        File.WriteAllText(Path.Combine(dir, "virus.txt"), TestEnv.Eicar);

        // A custom scan whose only path does not exist gets 400 and starts no job. Because of
        // that, the next request does not conflict.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await api.PostAsJsonAsync("/api/scan", new { kind = "Custom", paths = new[] { "/no/existe" } })).StatusCode);
        (await api.PostAsJsonAsync("/api/scan", new { kind = "Custom", paths = new[] { dir } })).EnsureSuccessStatusCode();
        var custom = await Finished(api);
        Assert.Equal(("completed", 4, 1), (custom.GetProperty("status").GetString(), custom.GetProperty("filesScanned").GetInt32(), custom.GetProperty("threats").GetInt32()));
        Assert.False(File.Exists(Path.Combine(dir, "virus.txt")));

        // A full scan with no paths targets "/". It is still running when the conflict and cancel
        // checks below are made.
        var full = await (await api.PostAsJsonAsync("/api/scan", new { kind = "Full", paths = Array.Empty<string>() })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("/", full.GetProperty("targets")[0].GetString());
        // While that job runs, a second scan request is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict,
            (await api.PostAsJsonAsync("/api/scan", new { kind = "Custom", paths = new[] { dir } })).StatusCode);
        // Cancel answers 202 Accepted. The job stops afterwards and ends with status "cancelled".
        Assert.Equal(HttpStatusCode.Accepted, (await api.PostAsync("/api/scan/cancel", null)).StatusCode);
        Assert.Equal("cancelled", (await Finished(api)).GetProperty("status").GetString());

        var quick = await (await api.PostAsJsonAsync("/api/scan", new { kind = "Quick", paths = Array.Empty<string>() })).Content.ReadFromJsonAsync<JsonElement>();
        // The quick scan's targets must equal ScanTargets.Quick, in the same order.
        Assert.Equal(ScanTargets.Quick(), quick.GetProperty("targets").EnumerateArray().Select(t => t.GetString()));
        // Cancelled and waited for, so its record is in the job list before that list is read.
        await api.PostAsync("/api/scan/cancel", null);
        await Finished(api);

        var scans = await Get(api, "/api/scans");
        // Jobs are listed newest first. The 400 and 409 requests left no record, so there are
        // exactly three.
        Assert.Equal(["Quick", "Full", "Custom"], scans.EnumerateArray().Select(s => s.GetProperty("kind").GetString()));
    }

    [Fact]
    public async Task Status_Posture_RiskWhenEngineOfflineOrRealtimeOff()
    {
        // El tiempo real encendido, pero sin tocar lo que no es de la prueba.
        using (var agent = new AgentFactory(s => { s.RealtimeEnabled = true; s.ExcludedPaths = ["/tmp", "/root", "/home"]; }))
        {
            var api = agent.Api();
            // Realtime is on and clamd is reachable, so the posture is protected. The settings
            // round trip below changes only realtimeEnabled.
            Assert.Equal("protected", (await Get(api, "/api/status")).GetProperty("posture").GetString());
            var settings = await Get(api, "/api/settings");
            // Parsing the raw JSON into a node lets the whole settings object be sent back with
            // one field changed.
            var changed = JsonNode.Parse(settings.GetRawText())!;
            changed["realtimeEnabled"] = false;
            (await api.PutAsJsonAsync("/api/settings", changed)).EnsureSuccessStatusCode();
            var status = await Get(api, "/api/status");
            Assert.Equal("risk", status.GetProperty("posture").GetString());
            Assert.Equal("La protección en tiempo real está desactivada", status.GetProperty("reasons")[0].GetString());
        }
        // Port 1 leaves the agent with no reachable engine. That gives risk, with the engine
        // reason first.
        using (var offline = new AgentFactory(s => s.ClamdPort = 1))
        {
            var status = await Get(offline.Api(), "/api/status");
            Assert.Equal("risk", status.GetProperty("posture").GetString());
            Assert.Equal("El motor antivirus no está funcionando", status.GetProperty("reasons")[0].GetString());
        }
    }

    [Fact]
    public async Task Quarantine_RestoreAllowDeleteAndUnknown_WithHistory()
    {
        using var agent = new AgentFactory();
        var api = agent.Api();
        var dir = TestEnv.Scratch();
        var file = Path.Combine(dir, "virus.txt");
        File.WriteAllText(file, TestEnv.Eicar);
        // Scanning through the API quarantines the file, and the quarantine id comes back in the
        // reply.
        var hit = await (await api.PostAsJsonAsync("/api/scan/file", new { path = file })).Content.ReadFromJsonAsync<JsonElement>();
        var id = hit.GetProperty("quarantineId").GetString();
        // A new file now sits at the original path, so the restore must pick another name instead
        // of overwriting it.
        File.WriteAllText(file, "otro");

        var restored = await (await api.PostAsJsonAsync($"/api/quarantine/{id}/restore", new { allow = true })).Content.ReadFromJsonAsync<JsonElement>();
        // The restored copy is named with " (restaurado)" before the extension and has the
        // original bytes back.
        Assert.Equal(Path.Combine(dir, "virus (restaurado).txt"), restored.GetProperty("path").GetString());
        Assert.Equal(TestEnv.Eicar, File.ReadAllText(Path.Combine(dir, "virus (restaurado).txt")));
        // With allow true, rescanning the restored file gives Clean with the reason "permitido por
        // el usuario" rather than quarantining it again.
        var again = await (await api.PostAsJsonAsync("/api/scan/file", new { path = Path.Combine(dir, "virus (restaurado).txt") })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("Clean", "permitido por el usuario"), (again.GetProperty("verdict").GetString(), again.GetProperty("error").GetString()));
        // The newest detection record now shows the restore-and-allow action.
        Assert.Equal("Restaurado y permitido", (await Get(api, "/api/detections?limit=1"))[0].GetProperty("action").GetString());

        // A second, slightly different infected file is quarantined and becomes the only entry,
        // which is then deleted.
        File.WriteAllText(Path.Combine(dir, "otro.com"), TestEnv.Eicar + " ");
        await api.PostAsJsonAsync("/api/scan/file", new { path = Path.Combine(dir, "otro.com") });
        var second = (await Get(api, "/api/quarantine"))[0].GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.NoContent, (await api.DeleteAsync($"/api/quarantine/{second}")).StatusCode);
        Assert.Empty((await Get(api, "/api/quarantine")).EnumerateArray());
        // Unknown ids give 404 for both delete and restore.
        Assert.Equal(HttpStatusCode.NotFound, (await api.DeleteAsync("/api/quarantine/nada")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.PostAsJsonAsync("/api/quarantine/nada/restore", new { allow = false })).StatusCode);

        // Both detections stay in history: deleting a quarantine entry does not remove its
        // detection.
        Assert.Equal(2, (await Get(api, "/api/detections")).GetArrayLength());
        Assert.Equal(2, (await Get(api, "/api/events?limit=2")).GetArrayLength());
    }

    [Fact]
    public async Task Settings_Put_KeepsStoredKeysClampsAndReachesTheScanner()
    {
        using var agent = new AgentFactory();
        var api = agent.Api();
        var body = JsonNode.Parse((await Get(api, "/api/settings")).GetRawText())!;
        body["managedEngine"] = true; body["clamdHost"] = "10.0.0.9"; body["clamdPort"] = 1; body["apiPort"] = 5;
        body["updateChannel"] = "pruebas"; body["maxFileSizeMb"] = 5000; body["updateIntervalMinutes"] = 15;
        body["scanParallelism"] = 0; body["excludedExtensions"] = new JsonArray("txt");
        var saved = await (await api.PutAsJsonAsync("/api/settings", body)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((false, "127.0.0.1", TestEnv.ClamdPort, 47321, ""),
            (saved.GetProperty("managedEngine").GetBoolean(), saved.GetProperty("clamdHost").GetString(),
             saved.GetProperty("clamdPort").GetInt32(), saved.GetProperty("apiPort").GetInt32(), saved.GetProperty("updateChannel").GetString()));
        // Out-of-range numbers are clamped: 5000 MB becomes 2000, 15 minutes becomes 60 and
        // parallelism 0 becomes 1.
        Assert.Equal((2000, 60, 1), (saved.GetProperty("maxFileSizeMb").GetInt32(),
            saved.GetProperty("updateIntervalMinutes").GetInt32(), saved.GetProperty("scanParallelism").GetInt32()));

        var file = Path.Combine(TestEnv.Scratch(), "virus.txt");
        File.WriteAllText(file, TestEnv.Eicar);
        var r = await (await api.PostAsJsonAsync("/api/scan/file", new { path = file })).Content.ReadFromJsonAsync<JsonElement>();
        // The new txt exclusion reaches the running scanner with no restart, so the infected .txt
        // is skipped with the reason "excluido".
        Assert.Equal(("Skipped", "excluido"), (r.GetProperty("verdict").GetString(), r.GetProperty("error").GetString()));
    }

    [Fact]
    public void Cleanup_RemovesHostsBlockAndTraps_KeepsTheUserFiles()
    {
        // Un perfil hecho para la prueba; el hosts real se guarda antes y se repone después.
        var home = Path.Combine("/home", "lanvivan-" + Guid.NewGuid().ToString("N"));
        // A unique profile folder under /home with a Documents folder, where the traps and one
        // user file are written.
        var docs = Directory.CreateDirectory(Path.Combine(home, "Documents")).FullName;
        var hosts = File.ReadAllText("/etc/hosts");
        try
        {
            // Appends a WebShield block, between its Begin and End markers, to the real hosts
            // file.
            File.WriteAllText("/etc/hosts", $"{hosts.TrimEnd('\n')}\n{WebShield.Begin}\n127.0.0.2 malo.example\n{WebShield.End}\n");
            foreach (var name in RansomwareGuard.TrapNames) File.WriteAllText(Path.Combine(docs, name), "trampa");
            File.WriteAllText(Path.Combine(docs, "mio.txt"), "del usuario");

            // Main with --limpiar returns 0 after removing every trap and the hosts block. The
            // user's own file is the only one left.
            Assert.Equal(0, Program.Main(["--limpiar"]));
            Assert.Equal(["mio.txt"], Directory.GetFiles(docs).Select(Path.GetFileName));
            Assert.DoesNotContain(WebShield.Begin, File.ReadAllText("/etc/hosts"));
        }
        finally
        {
            // Runs even when an assertion fails, so the real hosts file and the test profile are
            // always put back.
            File.WriteAllText("/etc/hosts", hosts);
            Directory.Delete(home, true);
        }
    }
}
