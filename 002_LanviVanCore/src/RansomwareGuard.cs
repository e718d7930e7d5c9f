namespace LanviVan.Core;

// Pendiente (issue 6).
public sealed class RansomwareGuard(SettingsStore settings, HistoryStore history, EventHub events)
{
    public static readonly string[] TrapNames = [];
    public bool Active { get; private set; }
    public int TrapCount { get; private set; }
    public int Stopped { get; private set; }
    public Task RunAsync(CancellationToken ct) => Task.CompletedTask;
    public static void RemoveAllTraps() { }
}
