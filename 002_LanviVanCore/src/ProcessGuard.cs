using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>
/// Revisa cada programa apenas aparece: si es distinto de antes se analiza y, si está
/// infectado, se cierra antes de que siga ejecutando. Varios se revisan a la vez, así
/// uno lento no retrasa a los demás.
/// </summary>
public sealed class ProcessGuard(SettingsStore settings, FileScanner scanner,
    EngineManager engine, HistoryStore history, EventHub events, ILogger<ProcessGuard> log)
{
    private const int MaxRemembered = 20000;
    private readonly Dictionary<string, CleanMark> _clean = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> _seen = [];
    private readonly Channel<(int Pid, string Path)> _queue =
        Channel.CreateBounded<(int, string)>(
            new BoundedChannelOptions(2000)
            { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly Channel<(int Pid, string Path)> _scripts =
        Channel.CreateBounded<(int, string)>(
            new BoundedChannelOptions(500)
            { FullMode = BoundedChannelFullMode.DropOldest });
    private long _checked;
    private long _blocked;

    public long ProgramsChecked => Interlocked.Read(ref _checked);
    public long ProgramsBlocked => Interlocked.Read(ref _blocked);
    public bool Active { get; private set; }

    public async Task RunAsync(CancellationToken ct)
    {
        // Dos revisores: si uno está midiendo un archivo inmenso, el otro sigue con los
        // demás programas. Así nada queda esperando detrás de una revisión lenta.
        var workers = Enumerable.Range(0, 2)
            .Select(_ => Task.Run(() => WorkAsync(_queue, ct), ct))
            .Append(Task.Run(() => WorkAsync(_scripts, ct), ct))
            .ToArray();
        var own = OwnDirectories();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(ct))
        {
            // This is re-evaluated every tick. While inactive, _seen is not updated, so programs
            // still running are picked up as new on the first active poll.
            Active = settings.Current.ProcessProtection && engine.Status().Online;
            if (!Active) continue;
            try { Poll(own); }
            catch (Exception e) { log.LogWarning(e, "Error revisando procesos"); }
        }
        await Task.WhenAll(workers);
    }

    private void Poll(string[] own)
    {
        var seenNow = new HashSet<int>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                // Ids at or below 4 are never queued.
                if (p.Id <= 4) continue;
                seenNow.Add(p.Id);
                // Each process id is queued once while it stays alive. Only the timer loop touches
                // _seen, so it needs no lock.
                if (!_seen.Add(p.Id)) continue;               // ya lo conocíamos
                var path = ImagePath(p);
                if (path is null || own.Any(d => path.StartsWith(d, FileScanner.PathComparison)))
                    continue;                                  // el propio antivirus
                // Both channels drop their oldest entry when full, so TryWrite always succeeds and
                // a burst loses its earliest programs unchecked.
                _ = (ScriptInspector.IsScriptHost(path) ? _scripts : _queue).Writer.TryWrite((p.Id, path));
            }
        }
        // Ids of processes that have exited are forgotten, so a reused id is checked again as a
        // new program.
        _seen.IntersectWith(seenNow);                          // olvida los que cerraron
    }

    private async Task WorkAsync(Channel<(int Pid, string Path)> queue, CancellationToken ct)
    {
        await foreach (var (pid, path) in queue.Reader.ReadAllAsync(ct))
        {
            try { await CheckAsync(pid, path, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { log.LogDebug(e, "No se pudo revisar {Path}", path); }
        }
    }

    private async Task CheckAsync(int pid, string path, CancellationToken ct)
    {
        // Los comandos de PowerShell, CMD, Bash o Python no llegan como archivo ejecutable:
        // se revisa también lo que ejecutan.
        if (ScriptInspector.IsScriptHost(path)) await CheckScriptAsync(pid, path, ct);

        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists) return;
        }
        catch { return; }

        // The engine version is part of the mark, so a signature update forces a rescan of files
        // that have not changed.
        var mark = new CleanMark(info.Length, info.LastWriteTimeUtc, engine.Status().Version);
        // Three workers share this dictionary, so every access is locked.
        lock (_clean)
            if (_clean.TryGetValue(path, out var prev) && prev == mark) return;  // sin cambios

        var result = await scanner.ScanAsync(path, ScanSource.Process, ct,
            beforeQuarantine: () => StopAll(path, pid));            // parar lo que corre infectado
        Interlocked.Increment(ref _checked);

        switch (result.Verdict)
        {
            case ScanVerdict.Clean:
                lock (_clean)
                {
                    // At 20000 entries the whole cache is cleared to bound memory, and the only
                    // cost is rescanning.
                    if (_clean.Count >= MaxRemembered) _clean.Clear();
                    _clean[path] = mark;
                }
                break;
            case ScanVerdict.Infected:
                Interlocked.Increment(ref _blocked);
                break;
        }
    }

    /// <summary>
    /// Revisa lo que ejecuta un intérprete: el archivo del script se analiza como archivo y
    /// el texto de la línea de órdenes se analiza aparte; si es malicioso, se cierra ese
    /// proceso y queda registrado en el historial.
    /// </summary>
    private async Task CheckScriptAsync(int pid, string host, CancellationToken ct)
    {
        var argv = ScriptInspector.CommandLine(pid);
        // At least the host plus one argument is required; otherwise there is nothing to inspect.
        if (argv is null || argv.Length < 2) return;
        var target = ScriptInspector.Inspect(host, argv);

        if (target.File is { } file && File.Exists(file))
        {
            var r = await scanner.ScanAsync(file, ScanSource.Process, ct,
                beforeQuarantine: () => StopProcess(pid, file));
            Interlocked.Increment(ref _checked);
            // An infected script file has already been stopped through the callback, so the
            // command text is not scanned as well.
            if (r.Verdict == ScanVerdict.Infected) { Interlocked.Increment(ref _blocked); return; }
        }

        // Lo lanzado por un programa instalado no se revisa como comando.
        var parent = ScriptInspector.ParentPid(pid);
        if (parent is int p)
            try
            {
                using var pp = Process.GetProcessById(p);
                if (ScriptInspector.IsInstalledProgram(ImagePath(pp))) return;
            }
            catch { }

        // argv[0], the host itself, is left out. Script text found by Inspect is appended after a
        // newline.
        var whole = string.Join(' ', argv.Skip(1)) + (target.Text is null ? "" : "\n" + target.Text);
        // For example, "bash ls -la" gives "ls -la", which is 6 characters and is skipped.
        if (whole.Length < 16) return;                      // "ls -la" no es un script
        // El script se revisa ENTERO, no solo los pedazos en conflicto.
        var sig = await scanner.ScanTextAsync(whole, ct);
        Interlocked.Increment(ref _checked);
        if (sig is null) return;
        Interlocked.Increment(ref _blocked);
        await StopProcess(pid, null);
        var vector = $"comando de {Path.GetFileName(host)}";
        // The hash of the scanned text stands in for a file hash in history and events.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(whole))).ToLowerInvariant();
        history.AddDetection(DateTimeOffset.Now, vector, sig, hash, "Programa cerrado", ScanSource.Process);
        history.Log("amenaza", $"{sig} en un {vector} — se cerró");
        events.Publish(new AgentEvent("threat", $"Amenaza {sig}: {vector}",
            new { path = vector, signature = sig, sha256 = hash, action = "Programa cerrado", source = "Process" }));
    }

    /// <summary>Cierra solo el proceso que ejecutaba el script o el comando malicioso.</summary>
    private Task StopProcess(int pid, string? script)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            var name = p.ProcessName;
            // Kill(true) also ends descendant processes.
            p.Kill(true);
            p.WaitForExit(3000);
            history.Log("ejecucion", $"Se cerró {name} ({pid}) por ejecutar {(script is null ? "un comando malicioso" : Path.GetFileName(script))}");
        }
        catch (ArgumentException) { }                       // ya terminó solo
        catch (Exception e) { log.LogWarning(e, "No se pudo cerrar el proceso {Pid}", pid); }
        // The event is published even when the kill failed.
        events.Publish(new AgentEvent("process-blocked",
            $"Se bloqueó {(script is null ? "un comando malicioso" : Path.GetFileName(script))}",
            new { path = script }));
        return Task.CompletedTask;
    }

    private Task StopAll(string path, int firstPid)
    {
        var closed = 0;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                // The first pid is always included; any other process is matched by its full image
                // path.
                if (p.Id != firstPid &&
                    !string.Equals(ImagePath(p), path, FileScanner.PathComparison)) continue;
                try
                {
                    p.Kill(true);
                    p.WaitForExit(3000);
                    closed++;
                }
                catch (Exception e) { log.LogWarning(e, "No se pudo cerrar el proceso {Pid}", p.Id); }
            }
        }
        // Nothing is logged to history when no process was closed, but the event is still sent.
        if (closed > 0) history.Log("ejecucion", $"Se cerró {Path.GetFileName(path)} ({closed} proceso(s)) por estar infectado");
        events.Publish(new AgentEvent("process-blocked",
            $"Se bloqueó {Path.GetFileName(path)}: el programa estaba infectado", new { path }));
        return Task.CompletedTask;
    }

    private string[] OwnDirectories()
    {
        var dirs = new List<string> { AppContext.BaseDirectory, engine.EngineDir };
        // Si el ejecutable principal está en la carpeta de arriba, también es del antivirus.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        // The parent folder counts as the antivirus's own only when the main executable is there.
        if (File.Exists(Path.Combine(root, "technical-antivirus.exe"))) dirs.Add(root);
        // Paths are normalized so the StartsWith checks in Poll compare like with like.
        return dirs.Select(FileScanner.Normalize).ToArray();
    }

    /// <summary>
    /// Ruta del ejecutable de un proceso. En Windows se pide al sistema con acceso limitado;
    /// en el resto, la del módulo principal. Si no se puede saber, null.
    /// </summary>
    public static string? ImagePath(Process p)
    {
        if (OperatingSystem.IsWindows()) return WindowsImagePath(p.Id);
        try { return p.MainModule?.FileName; } catch { return null; }
    }

    private static string? WindowsImagePath(int pid)
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // A zero handle means the process could not be opened, for example because it has exited
        // or access was denied.
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            var size = sb.Capacity;
            // On success, size holds the number of characters written, excluding the terminator.
            return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags,
        StringBuilder name, ref int size);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    private readonly record struct CleanMark(long Length, DateTime WriteUtc, string Engine);
}
