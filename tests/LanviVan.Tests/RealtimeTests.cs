/*
 * Tests realtime protection through the agent's HTTP API. A watched folder quarantines infected
 * files written to it, and a burst of writes to one file gives one detection. Turning the setting
 * off removes the watchers. The recent-file rescanner only takes recently modified files and
 * merges requests made during a pass into one more pass. Settings are changed by reading the whole
 * /api/settings object, editing one field and putting it back.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LanviVan.Core;
using Microsoft.Extensions.DependencyInjection;

namespace LanviVan.Tests;

public class RealtimeTests
{
    // /tmp y los perfiles también se vigilan y reexaminan: la prueba los excluye para no tocar lo ajeno
    static readonly List<string> Outside = ["/tmp", "/root", "/home"];

    static async Task<JsonNode> Get(HttpClient api, string url) => JsonNode.Parse(await api.GetStringAsync(url))!;

    static async Task PutSettings(HttpClient api, Action<JsonObject> change)
    {
        var s = (JsonObject)await Get(api, "/api/settings");
        change(s);
        (await api.PutAsJsonAsync("/api/settings", s)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Monitor_QuarantinesABurstOnce_UntilTheSettingTurnsItOff()
    {
        using var agent = new AgentFactory(s => { s.RealtimeEnabled = true; s.ExcludedPaths = Outside; });
        var api = agent.Api();
        var dir = TestEnv.Scratch();
        // The scratch folder is added as a protected path while the agent runs, and status must
        // list it among the watched paths.
        await PutSettings(api, s => s["protectedPaths"] = new JsonArray(dir));
        var rt = (await Get(api, "/api/status"))["realTime"]!;
        Assert.Contains(dir, rt["watchedPaths"]!.AsArray().Select(p => (string?)p));

        // una ráfaga de escrituras al mismo archivo (pausas fijas, sin depender del thread pool): un solo análisis, una sola detección
        var bad = Path.Combine(dir, "malo.txt");
        for (var i = 0; i < 5; i++) { File.WriteAllText(bad, TestEnv.Eicar); Thread.Sleep(50); }
        Assert.True(await TestEnv.WaitUntil(() => !File.Exists(bad), 10));
        // The extra wait gives a late second scan time to appear before detections are counted.
        await Task.Delay(1500);
        var hit = Assert.Single((await Get(api, "/api/detections")).AsArray(), d => (string?)d!["path"] == bad)!;
        Assert.Equal("Realtime", (string?)hit["source"]);
        Assert.True((long)(await Get(api, "/api/status"))["realTime"]!["filesScanned"]! >= 1);

        // apagado: sin vigilantes y el archivo nuevo se queda
        await PutSettings(api, s => s["realtimeEnabled"] = false);
        rt = (await Get(api, "/api/status"))["realTime"]!;
        Assert.False((bool)rt["active"]!);
        Assert.Empty(rt["watchedPaths"]!.AsArray());
        var stays = Path.Combine(dir, "queda.txt");
        File.WriteAllText(stays, TestEnv.Eicar);
        await Task.Delay(2000);
        Assert.True(File.Exists(stays));
    }

    [Fact]
    public async Task Rescan_TakesOnlyRecentFiles_AndRequestsDuringAPassGiveOneMorePass()
    {
        var dir = TestEnv.Scratch();
        // Realtime is off, so only the rescanner examines the protected folder.
        using var agent = new AgentFactory(s => { s.RealtimeEnabled = false; s.ProtectedPaths = [dir]; s.ExcludedPaths = Outside; });
        var recent = Path.Combine(dir, "reciente.txt");
        var old = Path.Combine(dir, "viejo.txt");
        File.WriteAllText(recent, TestEnv.Eicar);
        File.WriteAllText(old, TestEnv.Eicar);
        // Backdated 30 days so the rescanner treats the file as old and leaves it alone.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-30));
        var history = agent.Services.GetRequiredService<HistoryStore>();
        var rescanner = agent.Services.GetRequiredService<RecentRescanner>();

        // Three requests in a row. The first starts a pass, and the two that arrive while it runs
        // must give exactly one more pass, not two.
        for (var i = 0; i < 3; i++) rescanner.Request(CancellationToken.None);
        // pasadas terminadas, bien o con error
        int Passes() => history.EventsOfType("analisis", 10).Concat(history.EventsOfType("error", 10))
            .Count(e => e.Message.StartsWith("Reexamen"));
        Assert.True(await TestEnv.WaitUntil(() => Passes() >= 2, 60));
        // After a further wait the count must still be 2, showing the extra requests were merged.
        await Task.Delay(1500);
        Assert.Equal(2, Passes());

        Assert.False(File.Exists(recent));
        Assert.True(File.Exists(old));
        Assert.Equal(ScanSource.Rescan, Assert.Single(history.Detections(), d => d.Path == recent).Source);
        Assert.DoesNotContain(history.Detections(), d => d.Path == old);
    }
}
