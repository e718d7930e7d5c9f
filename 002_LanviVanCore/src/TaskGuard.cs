using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>
/// Vigila las tareas programadas de Windows: elimina las que ejecutan algo infectado y avisa
/// de las que lanzan un proceso «orientado a scripts» (powershell, wscript…) con pinta
/// maliciosa: es la persistencia clásica que se le pone a un materializador.
///
/// Solo mira; únicamente elimina la tarea cuyo comando acaba de ser escaneado y resultó infectado.
/// </summary>
public sealed class TaskGuard(
    SettingsStore settings,
    FileScanner scanner,
    EngineManager engine,
    HistoryStore history,
    EventHub events,
    ILogger<TaskGuard> log)
{
    private static readonly System.Xml.Linq.XNamespace Ns =
        "http://schemas.microsoft.com/windows/2004/02/mit/task";

    // Los ficheros de tarea se reescriben en cada ejecución: lo que nos interesa es
    // detectar tanto las tareas nuevas como las que sustituyen a una existente.
    private readonly Dictionary<string, DateTime> _known = new(StringComparer.OrdinalIgnoreCase);

    public string TasksDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");

    public async Task RunAsync(CancellationToken ct)
    {
        if (!Directory.Exists(TasksDir)) return;

        // Primera pasada: huella de las tareas que ya existen (las preinstaladas no se tocan).
        foreach (var file in Enumerate()) _known[file] = SafeWriteTime(file);

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        while (await timer.WaitForNextTickAsync(ct))
        {
            // While protection is off or the engine is offline, ticks are skipped without updating
            // the known times, so changes made meanwhile are still seen later.
            if (!settings.Current.ProcessProtection || !engine.Status().Online) continue;

            foreach (var file in Enumerate())
            {
                var written = SafeWriteTime(file);
                // A task counts as new or replaced when its path is unseen or its write time
                // differs; a file whose time cannot be read maps to default and is checked only
                // once while that stays the case.
                if (_known.TryGetValue(file, out var prev) && prev == written) continue;
                // The time is recorded before the check, so a task that throws during CheckAsync
                // is not retried until its file is written again.
                _known[file] = written;
                try { await CheckAsync(file, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { log.LogDebug(ex, "No se pudo revisar la tarea {F}", file); }
            }
        }
    }

    private IEnumerable<string> Enumerate()
    {
        // The listing is materialised inside the try so an access error during enumeration yields
        // an empty pass instead of escaping the loop.
        try { return [.. Directory.EnumerateFiles(TasksDir, "*", SearchOption.AllDirectories)]; }
        catch { return []; }
    }

    private static DateTime SafeWriteTime(string f) { try { return File.GetLastWriteTimeUtc(f); } catch { return default; } }

    private async Task CheckAsync(string file, CancellationToken ct)
    {
        string xml;
        try { xml = await File.ReadAllTextAsync(file, ct); }
        catch { return; }
        var name = Path.GetRelativePath(TasksDir, file);
        var task = Parse(xml, name);
        if (task is null) return;

        // ¿La tarea ejecuta directamente un fichero escaneable (o un script)?
        string? target = null;
        string? script = null;
        if (ScriptInspector.IsScriptHost(task.Command))
        {
            // The command itself is passed as the first argument so the inspector sees a full
            // argv, as the script host would.
            var t = ScriptInspector.Inspect(task.Command, [task.Command, .. ScriptInspector.Split(task.Arguments)]);
            target = t.File; script = t.Text;
        }
        else if (ScriptInspector.IsAbsolute(task.Command)) target = task.Command;

        string? signature = null;
        if (target is not null && File.Exists(target))
        {
            var r = await scanner.ScanAsync(target, ScanSource.Behavior, ct);
            if (r.Verdict is ScanVerdict.Infected) signature = r.Signature;
        }

        // El contenido del script (o, al menos, sus argumentos) también pasa por el escáner.
        signature ??= await scanner.ScanTextAsync($"{task.Command} {task.Arguments}" +
            (script is null ? "" : "\n" + script), ct, true);

        if (signature is not null)
        {
            var removed = DeleteTask(name);
            var msg = removed
                ? $"Se eliminó la tarea programada «{name}»: ejecutaba {signature}"
                : $"La tarea programada «{name}» ejecuta {signature} y no se pudo eliminar";
            history.Log("amenaza", msg);
            events.Publish(new AgentEvent("task-blocked", msg,
                new { task = name, file = target, signature, removed }));
            return;
        }

        if (LooksSuspicious(task, target))
        {
            var msg = $"Tarea programada sospechosa «{name}»: ejecuta {Path.GetFileName(task.Command)} " +
                      $"{Shorten(task.Arguments)}" + (task.RunsAsSystem ? " como SYSTEM" : "") +
                      (task.AtLogonOrBoot ? " al iniciar sesión" : "");
            history.Log("seguridad", msg);
            events.Publish(new AgentEvent("task-suspicious", msg,
                new { task = name, file = target, command = task.Command, args = task.Arguments }));
        }
    }

    public sealed record TaskInfo(
        string Name, string Command, string Arguments, bool RunsAsSystem, bool AtLogonOrBoot);

    public static TaskInfo? Parse(string xml, string name)
    {
        var doc = System.Xml.Linq.XDocument.Parse(xml);
        var exec = doc.Descendants(Ns + "Exec").FirstOrDefault();
        if (exec is null) return null;

        // Surrounding quotes are stripped before expansion so a quoted path like "%windir%\x.exe"
        // compares and exists as a plain path.
        var command = Environment.ExpandEnvironmentVariables(
            exec.Element(Ns + "Command")?.Value.Trim().Trim('"') ?? "");
        var args = Environment.ExpandEnvironmentVariables(exec.Element(Ns + "Arguments")?.Value ?? "");
        var user = doc.Descendants(Ns + "UserId").FirstOrDefault()?.Value ?? "";
        // S-1-5-18 is the well-known SID of LocalSystem; the name forms cover tasks stored with an
        // account name instead of a SID.
        bool asSystem = user == "S-1-5-18" || user.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
                        || user.EndsWith("\\SYSTEM", StringComparison.OrdinalIgnoreCase);
        bool atStartup = doc.Descendants(Ns + "LogonTrigger").Any() ||
                         doc.Descendants(Ns + "BootTrigger").Any();
        return new TaskInfo(name, command, args, asSystem, atStartup);
    }

    /// <summary>Proceso orientado a scripts + algo de ofuscación + vida en una ruta de usuario.</summary>
    public static bool LooksSuspicious(TaskInfo t, string? script)
    {
        if (!ScriptInspector.IsScriptHost(t.Command)) return false;
        var args = t.Arguments.ToLowerInvariant();
        // Matching is by substring on the lowercased arguments, so "-e " also matches "-ex " and
        // any argument containing "hidden".
        bool obfuscated = args.Contains("hidden") || args.Contains("-w h") || args.Contains("-enc")
            || args.Contains("-e ") || args.Contains("bypass");
        bool writable = script is not null && UserWritable(script);
        // Hidden or encoded flags alone are not enough; they must pair with a user-writable
        // script, SYSTEM identity or a logon/boot trigger.
        return obfuscated && (writable || t.RunsAsSystem || t.AtLogonOrBoot);
    }

    private static bool UserWritable(string path)
    {
        var p = path.ToLowerInvariant();
        // ProgramData counts as writable except under a Microsoft subfolder.
        return p.Contains("\\users\\") || p.Contains("\\temp\\") || p.Contains("\\appdata\\")
               || (p.Contains("\\programdata\\") && !p.Contains("\\microsoft\\"));
    }

    private static string Shorten(string s) => s.Length <= 120 ? s : s[..120] + "…";

    /// <summary>Elimina la tarea con schtasks /Delete (la ruta interna acepta «\Subcarpeta\Tarea»).</summary>
    private bool DeleteTask(string name)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // The name is relative to the tasks folder, so prefixing a backslash yields the
            // scheduler path, e.g. "Sub\T" becomes "\Sub\T".
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", ["/delete", "/tn", "\\" + name, "/f"])
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            // If the 15 s wait times out, reading ExitCode throws and the catch reports the task
            // as not removed.
            p?.WaitForExit(15000);
            return p?.ExitCode == 0;
        }
        catch (Exception ex) { log.LogWarning(ex, "No se pudo eliminar la tarea {Name}", name); return false; }
    }
}
