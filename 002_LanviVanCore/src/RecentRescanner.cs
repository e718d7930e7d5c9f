namespace LanviVan.Core;

/// <summary>
/// Al cambiar las firmas se reexamina lo reciente: los archivos de las carpetas del tiempo
/// real escritos en los últimos días, por si las firmas nuevas detectan lo que antes pasó.
/// Corre en segundo plano; una petición que llega durante una pasada deja pendiente una sola
/// pasada más, nunca dos a la vez.
/// </summary>
public sealed class RecentRescanner(SettingsStore settings, FileScanner scanner, HistoryStore history)
{
    /// <summary>Cuántos días atrás cuenta un archivo como reciente.</summary>
    private const int RecentDays = 3;

    private readonly object _lock = new();
    private bool _running;
    private bool _again;

    public void Request(CancellationToken ct)
    {
        lock (_lock)
        {
            if (_running) { _again = true; return; }
            _running = true;
        }
        _ = Task.Run(() => RunAsync(ct), CancellationToken.None);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (true)
        {
            try { await PassAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception e) { history.Log("error", $"Reexamen de lo reciente falló: {e.Message}"); }
            lock (_lock)
            {
                if (!_again || ct.IsCancellationRequested) { _running = _again = false; return; }
                _again = false;
            }
        }
    }

    private async Task PassAsync(CancellationToken ct)
    {
        var since = DateTime.UtcNow.AddDays(-RecentDays);
        long files = 0, threats = 0;
        foreach (var path in ScanJobManager.Enumerate(RealtimeMonitor.Folders(settings.Current)).Distinct())
        {
            ct.ThrowIfCancellationRequested();
            if (File.GetLastWriteTimeUtc(path) < since) continue;
            var r = await scanner.ScanAsync(path, ScanSource.Rescan, ct);
            if (r.Verdict == ScanVerdict.Skipped) continue;
            files++;
            if (r.Verdict == ScanVerdict.Infected) threats++;
        }
        history.Log("analisis", $"Reexamen de lo reciente tras cambiar las firmas: {files} archivos, {threats} amenazas");
    }
}
