using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>
/// Vigila las claves de registro <c>Run</c> y <c>RunOnce</c>, desde las que cada inicio de sesión
/// lanza lo que esté apuntado.
///
/// Cada entrada nueva o modificada se revisa: si lanza un intérprete de guiones se analiza el
/// guion y la orden; si lanza un ejecutable con ruta absoluta, se analiza el ejecutable. Las
/// entradas infectadas se eliminan; las sospechosas se notifican.
/// </summary>
public sealed class RunKeyGuard(SettingsStore settings, FileScanner scanner, EngineManager engine,
    HistoryStore history, EventHub events, ILogger<RunKeyGuard> log)
{
    /// <summary>
    /// Only the 32-bit view of Run is watched beside the two native keys; RunOnce under WOW6432Node
    /// is not read, so entries there are never checked.
    /// </summary>
    static readonly string[] SubKeys =
    [
        @"Software\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"
    ];

    /// <summary>
    /// Keyed by "root|subkey|name" and compared case-insensitively, matching how registry names
    /// behave; holds the last command seen per entry, so an edited command counts as new.
    /// </summary>
    readonly Dictionary<string, string> _known = new(StringComparer.OrdinalIgnoreCase);

    public async Task RunAsync(CancellationToken ct)
    {
        // Everything below needs the registry, so on other platforms the loop never starts.
        if (!OperatingSystem.IsWindows()) return;

        // El estado inicial es la línea base. La clave de registro la escriben los instaladores
        // legítimos cada dos por tres; lo que interesa es lo que aparece mientras estamos mirando.
        foreach (var (id, cmd) in Snapshot()) _known[id] = cmd;

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(4));
        while (await timer.WaitForNextTickAsync(ct))
        {
            // While protection is off or the engine is offline, nothing is recorded either, so
            // changes made during that time are caught on the first tick after it comes back.
            if (!settings.Current.ProcessProtection || !engine.Status().Online) continue;

            foreach (var (id, cmd) in Snapshot())
            {
                // An unchanged command is skipped; a changed one is checked again even if the old
                // one was clean.
                if (_known.TryGetValue(id, out var antes) && antes == cmd) continue;
                // Recorded before checking, so an entry that throws or fails to delete is not
                // retried every four seconds.
                _known[id] = cmd;

                // Cancellation must escape to stop the loop; any other failure only skips this one
                // entry.
                try { await CheckAsync(id, cmd, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { log.LogDebug(ex, "No se pudo revisar la entrada {Id}", id); }
            }
        }
    }

    /// <summary>
    /// Todas las entradas de inicio como (identificador → orden). El identificador incluye la
    /// colmena y la subclave, porque el mismo nombre puede repetirse en dos sitios y son, a
    /// todos los efectos, entradas independientes.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    IEnumerable<(string Id, string Command)> Snapshot()
    {
        var entries = new List<(string, string)>();

        void Read(Microsoft.Win32.RegistryKey root, string rootName)
        {
            foreach (var path in SubKeys)
            {
                try
                {
                    using var key = root.OpenSubKey(path);
                    if (key is null) continue;
                    foreach (var name in key.GetValueNames())
                    {
                        if (key.GetValue(name) is not string cmd) continue;
                        entries.Add(($"{rootName}|{path}|{name}", cmd));
                    }
                }
                catch { /* colmena ilegible en este momento */ }
            }
        }

        Read(Microsoft.Win32.Registry.LocalMachine, "HKLM");

        try
        {
            // Only loaded user hives with the S-1-5-21- prefix are read, and the "_Classes" hives
            // are left out.
            foreach (var sid in Microsoft.Win32.Registry.Users.GetSubKeyNames()
                         .Where(s => s.StartsWith("S-1-5-21-") && !s.EndsWith("_Classes")))
            {
                using var u = Microsoft.Win32.Registry.Users.OpenSubKey(sid);
                if (u is not null) Read(u, @"HKU\" + sid);
            }
        }
        catch { /* sin sesiones de usuario cargadas */ }

        return entries;
    }

    async Task CheckAsync(string id, string command, CancellationToken ct)
    {
        // id = "<raíz>|<subclave>|<nombre>"
        var parts = id.Split('|');
        // Safe to index because Snapshot always builds the id from three pipe-separated parts; a
        // value name containing '|' would shift this split.
        var name = parts[2];
        var argv = ScriptInspector.Split(command);
        if (argv.Length == 0) return;

        var exe = argv[0];
        string? signature = null;
        string? script = null;

        if (ScriptInspector.IsScriptHost(exe))
        {
            var t = ScriptInspector.Inspect(exe, argv);
            script = t.File;
            if (script is not null && File.Exists(script))
            {
                var r = await scanner.ScanAsync(script, ScanSource.Behavior, ct);
                if (r.Verdict == ScanVerdict.Infected) signature = r.Signature;
            }
            // The text scan runs only when the script file gave no infected verdict, and includes
            // the command line itself, so inline code with no file is still covered.
            signature ??= await scanner.ScanTextAsync(command + (t.Text is null ? "" : "\n" + t.Text), ct, true);
        }
        else if (ScriptInspector.IsAbsolute(exe) && File.Exists(exe))
        {
            var r = await scanner.ScanAsync(exe, ScanSource.Behavior, ct);
            if (r.Verdict == ScanVerdict.Infected) signature = r.Signature;
        }

        if (signature is not null)
        {
            var removed = Delete(parts[0], parts[1], name);
            // A deleted entry is forgotten, so the same entry added again is checked again.
            if (removed) _known.Remove(id);
            var what = removed
                ? $"Se eliminó la entrada de inicio «{name}»: ejecutaba {signature}"
                : $"La entrada de inicio «{name}» ejecuta {signature} y no se pudo eliminar";
            history.Log("amenaza", what);
            events.Publish(new AgentEvent("task-blocked", what, new { name, script, signature, removed }));
            return;
        }

        // Limpio pero extraño: un guion, oculto, al iniciar sesión. Es el patrón de los
        // instaladores de PUP y la primera escala de casi todos los troyanos de puerta trasera.
        var task = new TaskGuard.TaskInfo(name, exe, string.Join(' ', argv.Skip(1)), parts[0] == "HKLM", true);
        if (ScriptInspector.IsScriptHost(exe) && TaskGuard.LooksSuspicious(task, script))
        {
            var what = $"Entrada de inicio sospechosa «{name}»: ejecuta {ScriptInspector.FileName(exe)} oculto al iniciar sesión";
            history.Log("seguridad", what);
            events.Publish(new AgentEvent("task-suspicious", what, new { name, script, command }));
        }
    }

    bool Delete(string root, string subKey, string name)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Disposing closes the opened user hive; the predefined HKLM key is never closed.
            using var r = root == "HKLM"
                ? Microsoft.Win32.Registry.LocalMachine
                : Microsoft.Win32.Registry.Users.OpenSubKey(root[4..], false);
            using var k = r?.OpenSubKey(subKey, writable: true);
            if (k is null) return false;
            // With the throw flag off, a value already gone still reports success.
            k.DeleteValue(name, false);
            return true;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "No se pudo eliminar la entrada {Name}", name);
            return false;
        }
    }
}
