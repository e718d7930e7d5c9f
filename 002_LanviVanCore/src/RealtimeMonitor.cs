using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>
/// Protección en tiempo real: escucha las carpetas donde suele caer el malware (las de
/// usuario de ScanTargets y las protegidas de los ajustes, con sus subcarpetas) y analiza
/// cada archivo creado, escrito o renombrado en cuanto deja de cambiar un momento: una
/// ráfaga de escrituras al mismo archivo da un solo análisis. Los cambios de ajustes se
/// aplican sin reiniciar.
/// </summary>
public sealed class RealtimeMonitor(SettingsStore settings, FileScanner scanner, ILogger<RealtimeMonitor> log) : IDisposable
{
    /// <summary>Lo que un archivo debe quedarse sin cambios antes de analizarse.</summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);

    private readonly object _lock = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    // archivo -> último cambio visto
    private readonly ConcurrentDictionary<string, DateTime> _pending = new();
    private long _scanned;

    public bool Active { get; private set; }
    public List<string> WatchedPaths { get; private set; } = [];
    public long FilesScanned => Interlocked.Read(ref _scanned);

    public void Start(CancellationToken ct)
    {
        settings.Changed += Apply;
        Apply(settings.Current);
        _ = Task.Run(() => DrainAsync(ct), CancellationToken.None);
    }

    /// <summary>Las carpetas del tiempo real que existen (también las reexamina RecentRescanner).</summary>
    internal static List<string> Folders(AvSettings s) =>
        ScanTargets.DefaultRealtime()
            .Concat(s.ProtectedPaths.Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p)))
            .Distinct().ToList();

    /// <summary>Rehace los vigilantes solo si cambian las carpetas (o se enciende/apaga).</summary>
    private void Apply(AvSettings s)
    {
        var wanted = s.RealtimeEnabled ? Folders(s) : [];
        lock (_lock)
        {
            if (wanted.SequenceEqual(WatchedPaths)) return;
            StopWatchers();
            foreach (var dir in wanted)
            {
                try
                {
                    var w = new FileSystemWatcher(dir)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    };
                    w.Created += OnChange;
                    w.Changed += OnChange;
                    w.Renamed += OnChange;
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
                catch (Exception e) { log.LogWarning(e, "No se puede vigilar {Dir}", dir); }
            }
            WatchedPaths = _watchers.Select(w => w.Path).ToList();
            Active = _watchers.Count > 0;
        }
    }

    private void OnChange(object sender, FileSystemEventArgs e) => _pending[e.FullPath] = DateTime.UtcNow;

    /// <summary>Analiza, uno a uno, los archivos que llevan <see cref="Quiet"/> sin cambiar.</summary>
    private async Task DrainAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                var due = DateTime.UtcNow - Quiet;
                foreach (var (path, last) in _pending)
                {
                    // si volvió a cambiar entre medias, se queda para la próxima vuelta
                    if (last > due || !_pending.TryRemove(KeyValuePair.Create(path, last))) continue;
                    try
                    {
                        var r = await scanner.ScanAsync(path, ScanSource.Realtime, ct);
                        if (r.Verdict != ScanVerdict.Skipped) Interlocked.Increment(ref _scanned);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                    catch (Exception e) { log.LogDebug(e, "No se pudo analizar {Path}", path); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void StopWatchers()
    {
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
        _pending.Clear();
        WatchedPaths = [];
        Active = false;
    }

    public void Dispose()
    {
        settings.Changed -= Apply;
        lock (_lock) StopWatchers();
    }
}
