/*
 * Once a minute it reads the current settings and starts a scheduled quick scan when the
 * configured time of day has passed and history holds no run for today. Today's date is recorded
 * after a successful start, so the scan runs once per day, and a start that throws is logged
 * without ending the loop.
 */
namespace LanviVan.Core;

/// <summary>Análisis programado: quick scan diario a la hora configurada.</summary>
public sealed class Scheduler
{
    private readonly SettingsStore _settings;
    private readonly ScanJobManager _jobs;
    private readonly HistoryStore _history;

    public Scheduler(SettingsStore settings, ScanJobManager jobs, HistoryStore history)
    {
        _settings = settings;
        _jobs = jobs;
        _history = history;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync(ct))
        {
            var s = _settings.Current;
            if (!s.ScheduledQuickScan) continue;
            if (!TimeOnly.TryParse(s.ScheduledQuickScanTime, out var at)) continue;
            var today = DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd");
            // A late check still fires: with 13:00 configured, the first tick at 15:30 with no run
            // recorded today starts the scan.
            if (TimeOnly.FromDateTime(DateTime.Now) < at) continue;
            if (_history.Get("schedule.lastRun") == today) continue;
            // If another scan is running, the next tick tries again.
            if (_jobs.IsRunning) continue;
            try
            {
                _jobs.Start(ScanSource.Scheduled, null);
                // Only written after Start returns, so a failed start is retried on the next tick.
                _history.Set("schedule.lastRun", today);
            }
            catch (Exception ex)
            {
                _history.Log("error", "Análisis programado: " + ex.Message);
            }
        }
    }
}
