namespace LanviVan.Core;

// Pendiente (issue 5).
public sealed class RemovableDriveWatcher(SettingsStore settings, ScanJobManager jobs, HistoryStore history, EventHub events)
{
    public Task RunAsync(CancellationToken ct) => Task.CompletedTask;
}
