using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>
/// Contramedidas de ransomware: documentos trampa en las carpetas de usuario (nombres que
/// salen primero en la carpeta). Quien cambia, borra o renombra una trampa es tratado como
/// ransomware: se anota la hora del ataque, se cierran los procesos que la tienen abierta
/// (con sus hijos) y la trampa se vuelve a poner.
/// </summary>
public sealed class RansomwareGuard(SettingsStore settings, HistoryStore history, EventHub events,
    ILogger<RansomwareGuard> log)
{
    /// <summary>Nombres de las trampas; el "!" las pone delante de los documentos del usuario.</summary>
    public static readonly string[] TrapNames = ["!Contratos.docx", "!Facturas.xlsx", "!Presupuesto.pdf"];

    /// <summary>Contenido fijo de cada trampa: si cambia, no fue el antivirus.</summary>
    private static readonly byte[] Bait = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(
        "Documento de protección de LanviVan contra ransomware. No lo abras, cambies ni borres.\r\n", 64)));

    private readonly object _gate = new();
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);

    public bool Active { get; private set; }
    public int TrapCount { get; private set; }
    public int Stopped { get; private set; }

    /// <summary>Carpetas trampa; vacío = las de los perfiles de usuario.</summary>
    public List<string> Folders { get; set; } = [];

    private IEnumerable<string> Roots() =>
        (Folders.Count > 0 ? Folders : ScanTargets.TrapFolders()).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);

    public async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            do
            {
                try { Pass(); }
                catch (Exception e) { log.LogWarning(e, "Error revisando las trampas de ransomware"); }
            } while (await timer.WaitForNextTickAsync(ct));
        }
        finally
        {
            lock (_gate)
            {
                foreach (var w in _watchers.Values) w.Dispose();
                _watchers.Clear();
                Active = false;
            }
        }
    }

    /// <summary>Borra todas las trampas de todas las carpetas trampa (desinstalación, --limpiar).</summary>
    public static void RemoveAllTraps()
    {
        foreach (var folder in ScanTargets.TrapFolders()) RemoveTraps(folder);
    }

    private static void RemoveTraps(string folder)
    {
        foreach (var name in TrapNames)
            try { File.Delete(Path.Combine(folder, name)); } catch { /* ignored */ }
    }

    /// <summary>
    /// Pone y vigila las trampas donde falten, revisa las que ya estaban y quita las de las
    /// carpetas que ya no tocan (o todas, si la protección está apagada).
    /// </summary>
    private void Pass()
    {
        lock (_gate)
        {
            var folders = settings.Current.RansomwareProtection ? Roots().ToList() : [];
            // Primero se deja de vigilar y luego se borra: quitar las trampas nunca es un ataque.
            foreach (var folder in _watchers.Keys.Except(folders, StringComparer.OrdinalIgnoreCase).ToList())
            {
                _watchers.Remove(folder, out var w);
                w!.Dispose();
                RemoveTraps(folder);
            }

            foreach (var folder in folders)
            {
                if (_watchers.ContainsKey(folder))
                {
                    // Lo que el vigilante no vio se descubre aquí y cuenta igual como ataque.
                    foreach (var name in TrapNames) Inspect(Path.Combine(folder, name), null);
                    continue;
                }
                try { _watchers[folder] = Watch(folder); }
                catch (Exception e) { log.LogWarning(e, "No se pudo vigilar {Folder}", folder); continue; }
                foreach (var name in TrapNames) Plant(Path.Combine(folder, name));
            }

            TrapCount = _watchers.Keys.Sum(f => TrapNames.Count(n => File.Exists(Path.Combine(f, n))));
            Active = _watchers.Count > 0;
        }
    }

    private FileSystemWatcher Watch(string folder)
    {
        var w = new FileSystemWatcher(folder)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        foreach (var name in TrapNames) w.Filters.Add(name);
        w.Changed += (_, e) => OnEvent(folder, e.FullPath, null);
        w.Deleted += (_, e) => OnEvent(folder, e.FullPath, null);
        w.Renamed += (_, e) => OnEvent(folder, e.OldFullPath, e.FullPath);
        w.EnableRaisingEvents = true;
        return w;
    }

    private void OnEvent(string folder, string trap, string? renamedTo)
    {
        // Mismo candado que al poner las trampas: cuando se mira un aviso, la escritura propia
        // ya terminó y el contenido coincide, así que no cuenta como ataque.
        lock (_gate)
        {
            if (!_watchers.ContainsKey(folder) || !Directory.Exists(folder)) return;   // ya no se vigila
            if (!TrapNames.Contains(Path.GetFileName(trap))) return;
            try { Inspect(trap, renamedTo); }
            catch (Exception e) { log.LogWarning(e, "Error revisando la trampa {Path}", trap); }
        }
    }

    private void Inspect(string trap, string? renamedTo)
    {
        bool intact;
        try { intact = File.ReadAllBytes(trap).AsSpan().SequenceEqual(Bait); }
        catch { intact = false; }
        if (!intact) Attack(trap, renamedTo);
    }

    private void Attack(string trap, string? renamedTo)
    {
        history.Set("ransomware.lastAttack", DateTimeOffset.Now.ToString("O"));
        var what = renamedTo is not null ? "renombró" : File.Exists(trap) ? "modificó" : "borró";
        var stopped = 0;
        foreach (var pid in Holders(renamedTo is null ? [trap] : [trap, renamedTo]))
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                // Kill(true) cierra también los procesos hijos.
                p.Kill(true);
                p.WaitForExit(3000);
                stopped++;
            }
            catch (ArgumentException) { }                   // ya terminó solo
            catch (Exception e) { log.LogWarning(e, "No se pudo cerrar el proceso {Pid}", pid); }
        }
        Stopped += stopped;
        var message = $"Posible ransomware: se {what} el archivo trampa {trap}; se cerraron {stopped} proceso(s)";
        log.LogWarning("{Message}", message);
        history.Log("ransomware", message);
        events.Publish(new AgentEvent("ransomware", message, new { path = trap, renamedTo, stopped }));
        Plant(trap);
    }

    private void Plant(string trap)
    {
        try
        {
            // En Windows un archivo oculto no se puede sobrescribir: primero se le quita el atributo.
            if (OperatingSystem.IsWindows() && File.Exists(trap)) File.SetAttributes(trap, FileAttributes.Normal);
            File.WriteAllBytes(trap, Bait);
            if (OperatingSystem.IsWindows()) File.SetAttributes(trap, FileAttributes.Hidden);
        }
        catch (Exception e) { log.LogWarning(e, "No se pudo poner la trampa {Path}", trap); }
    }

    /// <summary>
    /// Procesos (menos este) que tienen abierto alguno de los archivos. Un hijo de otro de la
    /// lista no cuenta aparte: cae con su padre.
    /// </summary>
    private static List<int> Holders(string[] files)
    {
        var pids = new HashSet<int>(OperatingSystem.IsWindows() ? RestartManagerList(files) : ProcHolders(files));
        pids.Remove(Environment.ProcessId);
        return pids.Where(pid => !Ancestors(pid).Any(pids.Contains)).ToList();
    }

    private static IEnumerable<int> ProcHolders(string[] files)
    {
        // Un archivo borrado que sigue abierto aparece en el enlace como "<ruta> (deleted)".
        var targets = files.SelectMany(f => new[] { f, f + " (deleted)" }).ToHashSet();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            bool holds;
            try { holds = Directory.EnumerateFileSystemEntries(Path.Combine(dir, "fd")).Any(fd => new FileInfo(fd).LinkTarget is { } t && targets.Contains(t)); }
            catch { continue; }                              // sin permiso o ya terminó
            if (holds) yield return pid;
        }
    }

    private static IEnumerable<int> Ancestors(int pid)
    {
        // Con tope: en Windows un id de padre reutilizado puede dar una vuelta sin fin.
        var p = Parent(pid);
        for (var depth = 0; p is > 0 && depth < 64; depth++, p = Parent(p.Value))
            yield return p.Value;
    }

    private static int? Parent(int pid)
    {
        if (OperatingSystem.IsWindows()) return ScriptInspector.ParentPid(pid);
        try
        {
            // /proc/<pid>/stat: "pid (nombre) estado ppid ..."; el nombre puede tener espacios: se lee tras el último ')'.
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
        }
        catch { return null; }
    }

    // Windows: el Restart Manager dice qué procesos usan un archivo.
    private static int[] RestartManagerList(string[] files)
    {
        if (RmStartSession(out var session, 0, new StringBuilder(33)) != 0) return [];
        try
        {
            uint count = 0, reasons = 0;
            if (RmRegisterResources(session, (uint)files.Length, files, 0, IntPtr.Zero, 0, null) != 0) return [];
            // La primera llamada solo pregunta cuántos son (ERROR_MORE_DATA = 234).
            if (RmGetList(session, out var needed, ref count, null, ref reasons) != 234) return [];
            var info = new RmProcessInfo[needed];
            count = needed;
            return RmGetList(session, out _, ref count, info, ref reasons) == 0
                ? info.Take((int)count).Select(i => i.ProcessId).ToArray()
                : [];
        }
        finally { RmEndSession(session); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME StartTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceName;
        public int AppType, AppStatus, SessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, int flags, StringBuilder key);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint files, string[] names, uint apps, IntPtr uniqueApps,
        uint services, string[]? serviceNames);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RmProcessInfo[]? info, ref uint reasons);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);
}
