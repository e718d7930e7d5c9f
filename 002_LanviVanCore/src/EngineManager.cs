using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>Estado del motor: si clamd responde, su versión y la fecha de sus firmas.</summary>
public sealed record EngineStatus(bool Online, string Version, DateTimeOffset? SignatureDate);

/// <summary>
/// El motor de detección (clamd). Con el motor propio (ManagedEngine) lo configura, lo arranca y lo
/// vuelve a arrancar si se cae; si no, usa el clamd que ya escucha en ClamdHost:ClamdPort. Cada 30 s
/// pregunta su versión y, cada UpdateIntervalMinutes, actualiza las firmas.
/// </summary>
public sealed class EngineManager(SettingsStore settings, AppPaths paths, HistoryStore history, EventHub events,
    ExtraSignatures extras, ILogger<EngineManager> log)
{
    private readonly SemaphoreSlim _updating = new(1, 1);
    private volatile EngineStatus _status = new(false, "", null);
    private Process? _clamd;

    /// <summary>Se dispara cuando cambian las firmas cargadas (después de recargar clamd).</summary>
    public event Action? SignaturesChanged;

    /// <summary>Carpeta de los programas del motor propio, junto a la carpeta del agente.</summary>
    public string EngineDir => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "motor"));

    /// <summary>Último estado conocido (no consulta a clamd: se llama cada segundo).</summary>
    public EngineStatus Status() => _status;

    private ClamdClient Client => new(settings.Current.ClamdHost, settings.Current.ClamdPort);

    public async Task RunAsync(CancellationToken ct)
    {
        var managed = settings.Current.ManagedEngine ? Task.Run(() => KeepRunningAsync(ct), ct) : Task.CompletedTask;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await RefreshAsync(ct);
                var every = settings.Current.UpdateIntervalMinutes;
                // La última actualización queda en el historial: reiniciar el servicio no la adelanta.
                var last = DateTimeOffset.TryParse(history.Get("engine.lastUpdate"), out var d) ? d : DateTimeOffset.MinValue;
                if (every > 0 && DateTimeOffset.Now - last >= TimeSpan.FromMinutes(every))
                    await UpdateAsync(manual: false, ct);
                // Mientras el motor no responde se pregunta más a menudo, para verlo en cuanto arranque.
                await Task.Delay(_status.Online ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(3), ct);
            }
        }
        finally { await managed; }
    }

    /// <summary>Pregunta a clamd su versión (VERSION) y guarda el estado.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            _status = Parse(await Client.VersionAsync(timeout.Token));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            if (_status.Online) log.LogWarning("El motor no responde: {Msg}", ex.Message);
            _status = _status with { Online = false };
        }
    }

    /// <summary>«ClamAV 1.4.6/27480/Mon Dec 14 09:00:00 2026»: versión y fecha de las firmas (sin firmas diarias, «ClamAV 1.4.6»).</summary>
    public static EngineStatus Parse(string reply)
    {
        var cut = reply.LastIndexOf('/');
        if (cut < 0) return new EngineStatus(true, reply.Trim(), null);
        var date = string.Join(' ', reply[(cut + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return new EngineStatus(true, reply[..cut].Trim(),
            DateTime.TryParseExact(date, "ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t)
                ? new DateTimeOffset(t) : null);
    }

    /// <summary>Motor propio: escribe su configuración, lo arranca y lo vuelve a arrancar cuando termina.</summary>
    private async Task KeepRunningAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Sin firmas clamd no arranca: primero se descargan.
                if (!Directory.EnumerateFileSystemEntries(paths.Signatures).Any())
                    await UpdateAsync(manual: false, ct);
                var s = settings.Current;
                var conf = Path.Combine(paths.EngineConfig, "clamd.conf");
                File.WriteAllLines(conf,
                [
                    $"TCPAddr {s.ClamdHost}",
                    $"TCPSocket {s.ClamdPort}",
                    $"DatabaseDirectory {paths.Signatures}",
                    $"MaxThreads {Math.Clamp(s.ScanParallelism, 1, 16)}",
                    $"LogFile {Path.Combine(paths.Logs, "clamd.log")}",
                    "Foreground yes",
                ]);
                using var p = Process.Start(new ProcessStartInfo(EngineProgram("clamd"), ["--config-file=" + conf])
                    { UseShellExecute = false, CreateNoWindow = true })!;
                _clamd = p;
                history.Log("motor", "Motor antivirus iniciado");
                await p.WaitForExitAsync(ct);
                log.LogWarning("El motor terminó (código {Code}); se reinicia", p.ExitCode);
                history.Log("error", $"El motor antivirus se detuvo (código {p.ExitCode}); se reinicia");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                log.LogError(ex, "No se pudo arrancar el motor");
                history.Log("error", "No se pudo arrancar el motor: " + ex.Message);
            }
            finally { _clamd = null; }
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
        }
    }

    /// <summary>Programa del motor propio: el de EngineDir (.exe en Windows) o, si no está, el del PATH.</summary>
    private string EngineProgram(string name)
    {
        var own = Path.Combine(EngineDir, OperatingSystem.IsWindows() ? name + ".exe" : name);
        return File.Exists(own) ? own : name;
    }

    /// <summary>Termina el motor propio, si lo hay.</summary>
    public void Stop()
    {
        try { _clamd?.Kill(true); } catch { }
    }

    /// <summary>
    /// Actualiza las firmas (freshclam con el motor propio; las extra según el ajuste) y, si algo
    /// cambió, recarga clamd. Devuelve un mensaje para el usuario; los fallos de red no se lanzan.
    /// </summary>
    public async Task<string> UpdateAsync(bool manual, CancellationToken ct)
    {
        await _updating.WaitAsync(ct);
        try
        {
            var changed = false;
            var problems = new List<string>();
            if (settings.Current.ManagedEngine)
            {
                var r = await FreshclamAsync(ct);
                // freshclam: 0 = firmas nuevas, 1 = ya al día, otro = error.
                if (r == 0) changed = true;
                else if (r != 1) problems.Add($"las firmas del motor no se pudieron descargar (código {r})");
            }
            if (settings.Current.ExtraSignatures)
            {
                changed |= await extras.UpdateAsync(ct) > 0;
                changed |= await extras.UpdateOwnAsync(ct);
            }
            else if (extras.Installed)
            {
                extras.Withdraw("desactivadas en Ajustes");
                changed = true;
            }
            changed |= extras.RetireObsolete() > 0;

            if (changed)
            {
                try { await Client.ReloadAsync(ct); }
                catch (Exception ex) when (ex is not OperationCanceledException) { problems.Add("el motor no pudo recargar: " + ex.Message); }
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                await RefreshAsync(ct);
                SignaturesChanged?.Invoke();
            }
            history.Set("engine.lastUpdate", DateTimeOffset.Now.ToString("O"));

            var message = (changed ? "Firmas actualizadas" : "Las firmas ya estaban al día")
                + (problems.Count > 0 ? "; " + string.Join("; ", problems) : "");
            if (changed || manual || problems.Count > 0)
            {
                history.Log("actualizacion", (manual ? "Actualización manual: " : "Actualización automática: ") + message);
                events.Publish(new AgentEvent("update", message, _status));
            }
            return message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Actualización de firmas");
            history.Log("error", "Actualización de firmas: " + ex.Message);
            return "No se pudieron actualizar las firmas: " + ex.Message;
        }
        finally { _updating.Release(); }
    }

    private async Task<int> FreshclamAsync(CancellationToken ct)
    {
        var conf = Path.Combine(paths.EngineConfig, "freshclam.conf");
        File.WriteAllLines(conf,
        [
            "DatabaseMirror database.clamav.net",
            $"DatabaseDirectory {paths.Signatures}",
            $"UpdateLogFile {Path.Combine(paths.Logs, "freshclam.log")}",
            // En Linux freshclam cambiaría al usuario clamav, que no puede escribir en la carpeta de datos.
            OperatingSystem.IsWindows() ? "" : "DatabaseOwner " + Environment.UserName,
        ]);
        try
        {
            using var p = Process.Start(new ProcessStartInfo(EngineProgram("freshclam"), ["--config-file=" + conf, "--stdout"])
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
            var output = p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            log.LogInformation("freshclam: {Out}", await output);
            return p.ExitCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning("No se pudo ejecutar freshclam: {Msg}", ex.Message);
            return -1;
        }
    }
}
