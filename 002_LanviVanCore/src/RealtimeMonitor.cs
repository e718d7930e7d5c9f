namespace LanviVan.Core;

// Pendiente (issue 4): vigilancia en tiempo real.
public sealed class RealtimeMonitor(SettingsStore settings, FileScanner scanner) : IDisposable
{
    public bool Active { get; private set; }
    public List<string> WatchedPaths { get; } = [];
    public long FilesScanned { get; private set; }
    public void Start(CancellationToken ct) { }
    public void Dispose() { }
}
