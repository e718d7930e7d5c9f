/*
 * Builds agents with AgentFactory, or wires components by hand, to check backup versions and
 * restore, AMSI decisions and their clean cache, the update check without internet, the once-a-day
 * scheduled quick scan, and the process and task guards. Most tests drive the agent through its
 * HTTP API and poll with TestEnv.WaitUntil because the work happens in the background. The AMSI
 * and scheduler tests create SettingsStore, HistoryStore, EventHub, FileScanner and the rest
 * themselves so they can inspect the stores directly. Tests that scan real content call
 * TestEnv.EnsureClamd first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LanviVan.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanviVan.Tests;

/// <summary>Respaldo, AMSI, actualización del programa, programador y guardianes, como los une Program.</summary>
public class ComponentTests
{
    /// <summary>
    /// Reads a GET response as a JsonElement so properties can be picked without declaring types.
    /// </summary>
    private static async Task<JsonElement> Get(HttpClient api, string url) => await api.GetFromJsonAsync<JsonElement>(url);

    [Fact]
    public async Task Backup_RunFilesVersionsAndRestore_UnchangedFileNotCopiedTwice()
    {
        var docs = Directory.CreateDirectory(Path.Combine(TestEnv.Scratch(), "Documents")).FullName;
        // BackupVault is registered with Folders set to the scratch Documents folder, so runs back
        // up only that directory.
        using var agent = new AgentFactory(configure: s => s.AddSingleton(sp =>
            new BackupVault(sp.GetRequiredService<SettingsStore>(), sp.GetRequiredService<AppPaths>(), sp.GetRequiredService<HistoryStore>(),
                sp.GetRequiredService<EventHub>(), NullLogger<BackupVault>.Instance) { Folders = [docs] }));
        var api = agent.Api();
        var file = Path.Combine(docs, "informe.txt");
        File.WriteAllText(file, "versión 1");
        // The .exe sits next to the document; the single entry later returned by /api/backup/files
        // shows it is not backed up.
        File.WriteAllText(Path.Combine(docs, "programa.exe"), "no es un documento");

        // Run records the previous last value before waiting, then waits until running is false
        // and last has changed, so each call waits for its own run rather than an earlier one.
        async Task Run()
        {
            Assert.Equal(HttpStatusCode.Accepted, (await api.PostAsync("/api/backup/run", null)).StatusCode);
            var before = (await Get(api, "/api/backup")).GetProperty("last").GetString();
            Assert.True(await TestEnv.WaitUntil(() => Get(api, "/api/backup").Result is var b
                && !b.GetProperty("running").GetBoolean() && b.GetProperty("last").GetString() != before));
        }
        await Run();
        File.WriteAllText(file, "versión 2");
        // The write time is moved a minute ahead so the second version's timestamp clearly differs
        // from the first.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        await Run();
        // This run finds the file unchanged; the count of exactly two versions below shows it
        // stored no third copy.
        await Run();

        var files = await Get(api, "/api/backup/files");
        Assert.Equal(file, Assert.Single(files.EnumerateArray()).GetProperty("path").GetString());
        var versions = await Get(api, "/api/backup/versions?path=" + Uri.EscapeDataString(file));
        Assert.Equal(2, versions.GetArrayLength());
        // versions[1] turns out to be the older version, since restoring it yields the first text;
        // restore writes to a new name with (recuperado) before the extension instead of
        // overwriting.
        var restored = await (await api.PostAsJsonAsync("/api/backup/restore", new { versionId = versions[1].GetProperty("id").GetInt64() }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(Path.Combine(docs, "informe (recuperado).txt"), restored.GetProperty("restoredTo").GetString());
        Assert.Equal("versión 1", File.ReadAllText(Path.Combine(docs, "informe (recuperado).txt")));
    }

    [Fact]
    public async Task AmsiAndAppUpdate_OffWindowsAndOffline()
    {
        using var agent = new AgentFactory();
        var api = agent.Api();
        // Off Windows the AMSI bridge reports itself unregistered and its test endpoint answers
        // with a fixed detail.
        Assert.False((await Get(api, "/api/amsi")).GetProperty("registered").GetBoolean());
        var test = await (await api.PostAsync("/api/amsi/test", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Solo en Windows", test.GetProperty("detail").GetString());

        Assert.Equal(AppUpdater.CurrentVersion, (await Get(api, "/api/app-update")).GetProperty("version").GetString());
        var check = await api.PostAsync("/api/app-update/check", null);
        // Without internet the update check answers 400 with an error text, not a server error.
        Assert.Equal(HttpStatusCode.BadRequest, check.StatusCode);
        Assert.StartsWith("Sin conexión a internet.", (await check.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Amsi_BlocksFlaggedScript_CachesCleanUntilSignaturesChange()
    {
        TestEnv.EnsureClamd();
        var paths = TestEnv.Data();
        var store = new SettingsStore(paths);
        var history = new HistoryStore(paths);
        var events = new EventHub();
        var scanner = new FileScanner(store, paths, new QuarantineManager(paths), history, events);
        var engine = new EngineManager(store, paths, history, events,
            new ExtraSignatures(paths, history, NullLogger<ExtraSignatures>.Instance), NullLogger<EngineManager>.Instance);
        await engine.RefreshAsync(CancellationToken.None);
        var amsi = new AmsiBridge(store, scanner, engine, history, events, NullLogger<AmsiBridge>.Instance);

        // A true result means block: the UTF-16 script holding the test signature is blocked and
        // recorded as one detection with source Amsi.
        Assert.True(await amsi.DecideAsync("powershell.exe_42", "s1", Encoding.Unicode.GetBytes("echo '" + TestEnv.Eicar + "'"), default));
        Assert.Equal(ScanSource.Amsi, Assert.Single(history.Detections()).Source);
        var clean = Encoding.UTF8.GetBytes("Write-Host 'hola mundo'");
        // Clean content is allowed, and per the test name its result is cached for the checks
        // below.
        Assert.False(await amsi.DecideAsync("powershell.exe_42", "s2", clean, default));

        // Con el motor inalcanzable, lo ya visto como limpio sale de la caché; lo nuevo no se puede revisar.
        store.Update(s => s.ClamdPort = 1);
        // With ClamdPort set to 1, the same clean bytes under s2 still return false without
        // reaching the engine.
        Assert.False(await amsi.DecideAsync("powershell.exe_42", "s2", clean, default));
        // New content cannot be checked, so DecideAsync throws rather than returning either
        // answer.
        await Assert.ThrowsAnyAsync<Exception>(() => amsi.DecideAsync("powershell.exe_42", "s3", Encoding.UTF8.GetBytes("Get-Date"), default));
        amsi.ForgetClean();
        // After ForgetClean the same clean bytes throw too, showing the earlier false came only
        // from the cache.
        await Assert.ThrowsAnyAsync<Exception>(() => amsi.DecideAsync("powershell.exe_42", "s2", clean, default));
    }

    [Fact]
    public async Task Scheduler_StartsTheQuickScanOncePastTheTime_OncePerDay()
    {
        TestEnv.EnsureClamd();
        (Scheduler, HistoryStore) Build(bool ranToday)
        {
            // A time of 00:00 is already past at any hour, so a scheduler with no run recorded
            // today is due at once.
            var paths = TestEnv.Data(s => { s.ScheduledQuickScan = true; s.ScheduledQuickScanTime = "00:00"; });
            var store = new SettingsStore(paths);
            var history = new HistoryStore(paths);
            // schedule.lastRun holds today's date as yyyy-MM-dd; setting it marks today's scan as
            // already done.
            if (ranToday) history.Set("schedule.lastRun", DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd"));
            var events = new EventHub();
            var jobs = new ScanJobManager(new FileScanner(store, paths, new QuarantineManager(paths), history, events), store, history, events);
            return (new Scheduler(store, jobs, history), history);
        }
        var (due, dueHistory) = Build(ranToday: false);
        var (done, doneHistory) = Build(ranToday: true);
        // Both schedulers run side by side for 65 seconds; Swallow absorbs the expected
        // cancellation so Task.WhenAll completes.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(65));
        await Task.WhenAll(Swallow(due.RunAsync(cts.Token)), Swallow(done.RunAsync(cts.Token)));

        // Only the due scheduler records a scan, of kind Scheduled, and it writes today's date
        // back, which is what keeps the other from running.
        Assert.Equal(ScanSource.Scheduled, Assert.Single(dueHistory.Scans()).Kind);
        Assert.Equal(DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd"), dueHistory.Get("schedule.lastRun"));
        Assert.Empty(doneHistory.Scans());

        static async Task Swallow(Task t) { try { await t; } catch (OperationCanceledException) { } }
    }

    [Fact]
    public async Task ProcessGuard_EndsQuarantinesAndRecordsAnInfectedProgram()
    {
        using var agent = new AgentFactory(s => s.ProcessProtection = true);
        var api = agent.Api();
        await Get(api, "/api/status");
        // Fuera de la carpeta del agente (la de las pruebas): lo que corre desde ahí es «el propio antivirus».
        var program = Path.Combine(Directory.CreateTempSubdirectory("lanvivan-prog-").FullName, "malo");
        // The program is a copy of /bin/sleep with the test signature appended, so it runs
        // normally while its file is flagged; this needs a Unix /bin/sleep.
        File.WriteAllBytes(program, [.. File.ReadAllBytes("/bin/sleep"), .. Encoding.ASCII.GetBytes(TestEnv.Eicar)]);
        // The execute bit lets Process.Start launch it; the argument 600 keeps it alive far longer
        // than the 30-second wait.
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var p = Process.Start(program, "600");
        try
        {
            // Primero se cierra el programa; la detección se anota tras aislarlo.
            Assert.True(await TestEnv.WaitUntil(() => Get(api, "/api/detections").Result.GetArrayLength() > 0, 30));
            Assert.True(p.HasExited);
            var d = (await Get(api, "/api/detections"))[0];
            // The detection carries the program's path and source Process, its action starts with
            // Programa cerrado, and the file is gone from disk.
            Assert.Equal((program, "Process"), (d.GetProperty("path").GetString(), d.GetProperty("source").GetString()));
            Assert.StartsWith("Programa cerrado", d.GetProperty("action").GetString());
            Assert.False(File.Exists(program));
        }
        finally { if (!p.HasExited) p.Kill(); }
    }

    [Fact]
    public async Task TaskGuard_ReportsInfectedAndSuspiciousTasks()
    {
        var tasks = Directory.CreateDirectory(Path.Combine(TestEnv.Scratch(), "Tasks")).FullName;
        // TaskGuard is pointed at a scratch Tasks folder so task definitions can be planted
        // without touching the system's.
        using var agent = new AgentFactory(s => s.ProcessProtection = true, s => s.AddSingleton(sp =>
            new TaskGuard(sp.GetRequiredService<SettingsStore>(), sp.GetRequiredService<FileScanner>(), sp.GetRequiredService<EngineManager>(),
                sp.GetRequiredService<HistoryStore>(), sp.GetRequiredService<EventHub>(), NullLogger<TaskGuard>.Instance) { TasksDir = tasks }));
        var api = agent.Api();
        await Get(api, "/api/status");
        // The pause lets that first pass finish, so the two tasks written below are seen as new.
        await Task.Delay(1000);   // la primera pasada toma las tareas que ya hay
        var infected = Path.Combine(TestEnv.Scratch(), "dropper.exe");
        File.WriteAllText(infected, TestEnv.Eicar);
        // Builds a minimal task definition with one trigger and one Exec action, enough to carry a
        // command, its arguments and the trigger kind.
        static string TaskXml(string command, string args, string trigger) => $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers>{trigger}</Triggers>
              <Actions><Exec><Command>{command}</Command><Arguments>{args}</Arguments></Exec></Actions>
            </Task>
            """;
        // Actualizador runs the flagged file on a time trigger; Inicio runs powershell with
        // hidden-window and encoded-command options at logon and involves no flagged file.
        File.WriteAllText(Path.Combine(tasks, "Actualizador"), TaskXml(infected, "", "<TimeTrigger/>"));
        File.WriteAllText(Path.Combine(tasks, "Inicio"), TaskXml("powershell.exe", "-w hidden -enc SQBFAFgA", "<LogonTrigger/>"));

        string[] messages = [];
        // Events are fetched again on each poll until at least two mention a scheduled task in
        // either capitalisation, giving up after 30 seconds.
        Assert.True(await TestEnv.WaitUntil(() => (messages = Get(api, "/api/events").Result.EnumerateArray()
            .Select(e => e.GetProperty("message").GetString()!).ToArray()).Count(m => m.Contains("Tarea programada") || m.Contains("tarea programada")) >= 2, 30));
        // The infected task's message names the signature and says the file could not be removed;
        // the suspicious one is reported with its logon trigger.
        Assert.Contains(messages, m => m.Contains("«Actualizador» ejecuta " + TestEnv.EicarSignature) && m.EndsWith("no se pudo eliminar"));
        Assert.Contains(messages, m => m.StartsWith("Tarea programada sospechosa «Inicio»") && m.EndsWith("al iniciar sesión"));
    }
}
