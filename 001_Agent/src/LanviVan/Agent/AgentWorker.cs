/*
 * Hosts the agent as a background service. It logs a start entry, starts the real-time monitor,
 * and hooks signature changes to a rescan request and to AMSI's forget-clean handler. It then runs
 * eleven components in parallel until the host cancels. Each component runs inside Guard, so a
 * crash is logged and retried after 10 s while the others keep going.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LanviVan.Core;

namespace LanviVan.Agent;

public sealed class AgentWorker : BackgroundService
{
    private readonly EngineManager engine;
    private readonly RealtimeMonitor realtime;
    private readonly RemovableDriveWatcher usb;
    private readonly Scheduler scheduler;
    private readonly ProcessGuard processes;
    private readonly RansomwareGuard ransomware;
    private readonly WebShield web;
    private readonly BackupVault backup;
    private readonly AppUpdater updater;
    private readonly TaskGuard taskGuard;
    private readonly RecentRescanner rescanner;
    private readonly RunKeyGuard runKeys;
    private readonly AmsiBridge amsi;
    private readonly HistoryStore history;
    private readonly ILogger<AgentWorker> log;

    public AgentWorker(EngineManager engine, RealtimeMonitor realtime, RemovableDriveWatcher usb,
        Scheduler scheduler, ProcessGuard processes, RansomwareGuard ransomware, WebShield web,
        BackupVault backup, AppUpdater updater, TaskGuard taskGuard, RecentRescanner rescanner,
        RunKeyGuard runKeys, AmsiBridge amsi, HistoryStore history, ILogger<AgentWorker> log)
    {
        this.engine = engine;
        this.realtime = realtime;
        this.usb = usb;
        this.scheduler = scheduler;
        this.processes = processes;
        this.ransomware = ransomware;
        this.web = web;
        this.backup = backup;
        this.updater = updater;
        this.taskGuard = taskGuard;
        this.rescanner = rescanner;
        this.runKeys = runKeys;
        this.amsi = amsi;
        this.history = history;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        history.Log("servicio", "Agente iniciado");
        // The real-time monitor is not in the guarded set; StopAsync ends it through Dispose.
        realtime.Start(ct);
        // al cambiar firmas, lo reciente se reexamina y AMSI olvida lo que dio por limpio
        engine.SignaturesChanged += () => rescanner.Request(ct);
        // Both handlers are attached before engine.RunAsync starts, so signature changes raised
        // during that run reach them.
        engine.SignaturesChanged += amsi.ForgetClean;
        // WhenAll ends only after every Guard returns, and each Guard returns only when its
        // component finishes normally or cancellation is requested.
        await Task.WhenAll(
            Guard("motor", () => engine.RunAsync(ct), ct),
            Guard("usb", () => usb.RunAsync(ct), ct),
            Guard("programador", () => scheduler.RunAsync(ct), ct),
            Guard("ejecucion", () => processes.RunAsync(ct), ct),
            Guard("ransomware", () => ransomware.RunAsync(ct), ct),
            Guard("web", () => web.RunAsync(ct), ct),
            Guard("respaldo", () => backup.RunAsync(ct), ct),
            Guard("actualizaciones", () => updater.RunAsync(ct), ct),
            Guard("tareas", () => taskGuard.RunAsync(ct), ct),
            Guard("inicio", () => runKeys.RunAsync(ct), ct),
            Guard("amsi", () => amsi.RunAsync(ct), ct));
    }

    // Un componente que falla no tumba el resto: se reinicia con espera.
    private async Task Guard(string name, Func<Task> run, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await run();
                // A component that returns without throwing is not restarted.
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from this service's token counts as an exit; any other
                // OperationCanceledException is restarted like a failure.
                return;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "El componente {Name} falló; se reinicia en 10 s", name);
                history.Log("error", $"Componente {name} falló: {ex.Message}");
                try
                {
                    // A shutdown during this pause throws here, and the catch ends the loop
                    // instead of restarting.
                    await Task.Delay(TimeSpan.FromSeconds(10), ct);
                }
                catch
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// base.StopAsync cancels ExecuteAsync's token and awaits it; the earlier steps each swallow
    /// their own exceptions, so none of them can block shutdown.
    /// </summary>
    public override async Task StopAsync(CancellationToken ct)
    {
        try { history.Log("servicio", "Agente detenido"); } catch { }
        try { realtime.Dispose(); } catch { }
        try { engine.Stop(); } catch { }
        var stop = base.StopAsync(CancellationToken.None);
        // The caller's token is not used; shutdown waits at most 10 s, then returns even if some
        // components are still running.
        if (await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(10), CancellationToken.None)) != stop)
            log.LogWarning("Algunos componentes no terminaron a tiempo; se cierra igual");
    }
}
