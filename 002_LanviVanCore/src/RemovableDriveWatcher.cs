namespace LanviVan.Core;

/// <summary>
/// Vigila las unidades extraíbles: cada pocos segundos mira qué hay conectado y, al aparecer una
/// unidad nueva, lo apunta y la analiza con prioridad máxima (<see cref="ScanJobManager.StartPriority"/>).
///
/// En Windows es una unidad Removable y lista. En los demás sistemas .NET no da ese tipo, así que
/// cuenta como extraíble lo montado bajo /media/, donde los escritorios montan los pendrives.
/// </summary>
public sealed class RemovableDriveWatcher(SettingsStore settings, ScanJobManager jobs, HistoryStore history, EventHub events)
{
    /// <summary>Cada cuántos segundos se miran las unidades.</summary>
    private const int PollSeconds = 3;

    public async Task RunAsync(CancellationToken ct)
    {
        // Las que ya están al arrancar son la línea base: no se analizan.
        var known = Removable();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(PollSeconds));
        while (await timer.WaitForNextTickAsync(ct))
        {
            var now = Removable();
            // A drive that appears while watching is off also joins the known set, so turning the
            // setting on later does not scan what was already plugged in.
            if (settings.Current.WatchRemovableDrives)
                foreach (var root in now.Except(known)) Inserted(root);
            // La que se quita se olvida: al volver a conectarla se analiza otra vez.
            known = now;
        }
    }

    private void Inserted(string root)
    {
        history.Log("usb", $"Unidad extraíble conectada: {root}");
        events.Publish(new AgentEvent("usb", $"Se conectó la unidad extraíble {root}", new { root }));
        if (!settings.Current.ScanRemovableOnInsert) return;
        try
        {
            // Null means a USB scan is running or one is suspended; it is logged once and not
            // retried, since the drive is already known on the next tick.
            if (jobs.StartPriority([root]) is null)
                history.Log("usb", $"No se analiza {root}: ya hay otro análisis de USB en marcha o uno en pausa");
        }
        // The drive may be gone again before the scan starts.
        catch (ArgumentException ex) { history.Log("error", $"Unidad extraíble {root}: {ex.Message}"); }
    }

    private static HashSet<string> Removable() =>
        DriveInfo.GetDrives().Where(IsRemovable).Select(d => d.RootDirectory.FullName).ToHashSet();

    private static bool IsRemovable(DriveInfo d)
    {
        // IsReady and DriveType can throw for a drive that is being removed.
        try
        {
            return d.IsReady && (OperatingSystem.IsWindows()
                ? d.DriveType == DriveType.Removable
                : d.RootDirectory.FullName.StartsWith("/media/"));
        }
        catch { return false; }
    }
}
