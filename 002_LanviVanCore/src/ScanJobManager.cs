using System.Threading.Channels;

namespace LanviVan.Core;

/// <summary>Estado en vivo de un análisis, compartido con la consola por eventos.</summary>
public sealed class ScanProgress
{
    public long JobId { get; init; }
    public ScanSource Kind { get; init; }
    public DateTimeOffset Started { get; init; }
    public List<string> Targets { get; init; } = [];

    /// <summary>
    /// Plain fields, not properties, so workers can update them with Interlocked.
    /// </summary>
    public long FilesScanned;
    public long Threats;
    public long Errors;
    public long Skipped;

    public string Status { get; set; } = "running"; // running | paused | completed | cancelled | failed
    public string? CurrentFile { get; set; }
    public double ElapsedSeconds { get; set; }
    /// <summary>
    /// Written by several workers at once; every access locks the list itself.
    /// </summary>
    public List<FileScanResult> Found { get; } = [];
}

/// <summary>
/// Compuerta de pausa. Los trabajadores hacen <see cref="WaitAsync"/> antes de cada archivo:
/// mientras está cerrada, se quedan suspendidos sin consumir nada y sin perder su puesto.
/// Reanudar es soltarla de golpe.
/// </summary>
internal sealed class PauseGate
{
    static TaskCompletionSource Done()
    {
        var t = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        t.SetResult();
        return t;
    }

    /// <summary>
    /// Volatile because Pause swaps the instance from the caller thread while workers read it; a
    /// completed source means open.
    /// </summary>
    volatile TaskCompletionSource _open = Done();

    public bool Paused => !_open.Task.IsCompleted;
    /// <summary>
    /// Pausing twice keeps the same source, so waiters from the first pause are released by a
    /// single Resume.
    /// </summary>
    public void Pause() { if (!Paused) _open = new(TaskCreationOptions.RunContinuationsAsynchronously); }
    public void Resume() => _open.TrySetResult();
    public Task WaitAsync(CancellationToken ct) => _open.Task.WaitAsync(ct);
}

/// <summary>
/// Gestiona como mucho un análisis a la vez. Corre en segundo plano para que quien lo pide
/// vuelva al instante y la consola pueda pintar avance en vivo leyendo <see cref="Current"/>.
///
/// Cada análisis lleva su <see cref="PauseGate"/>. Si llega un análisis <i>de máxima prioridad</i>
/// (<see cref="ScanSource.Usb"/>) mientras corre uno de menor, <see cref="StartPriority"/> pausa
/// el actual, deja al USB correr, y reanuda al actual en cuanto éste termina. Nunca corren dos
/// análisis a la vez.
/// </summary>
public sealed class ScanJobManager(
    FileScanner scanner,
    SettingsStore settings,
    HistoryStore history,
    EventHub events)
{
    sealed class Job
    {
        public required ScanProgress Progress { get; init; }
        public Task? Task { get; set; }
        public CancellationTokenSource Cts { get; } = new();
        public PauseGate Gate { get; } = new();
        public System.Diagnostics.Stopwatch Clock { get; } = new();
    }

    readonly object _lock = new();
    Job? _active;

    /// <summary>
    /// El análisis de menor prioridad que se ha interrumpido para dejar paso a uno de mayor.
    /// Cuando éste termine, el primero se reanuda solo.
    /// </summary>
    Job? _suspended;

    /// <summary>Análisis en curso o el último ejecutado, para que la consola lo muestre.</summary>
    public ScanProgress? Current { get; private set; }

    /// <summary>Análisis suspendido para dejar paso a uno de mayor prioridad; se reanudará solo al acabar éste.</summary>
    public ScanProgress? Paused => _suspended?.Progress;

    /// <summary>
    /// A suspended job counts as running, so Start refuses even while a USB scan occupies the slot.
    /// </summary>
    public bool IsRunning { get { lock (_lock) return (_active?.Task is { IsCompleted: false }) || _suspended is not null; } }

    public ScanProgress Start(ScanSource kind, IReadOnlyList<string>? customTargets = null)
    {
        lock (_lock)
        {
            if (IsRunning)
                throw new InvalidOperationException("Ya hay un análisis en curso");
            return Launch(kind, customTargets);
        }
    }

    /// <summary>
    /// Análisis de máxima prioridad: se usa al conectar un pendrive. Arranca de inmediato
    /// <i>interrumpiendo el que esté en curso</i> (pausándolo, no cancelándolo): puede tardar bastante, y
    /// quien conecta un USB está esperando un veredicto. El interrumpido se reanuda
    /// solo en cuanto éste termina, así que no se pierde nadie.
    ///
    /// Devuelve null si ya hay un análisis de USB en marcha, o ya hay uno suspendido:
    /// encadenar USB sobre USB interrumpe el mismo trabajo dos veces y retrasa los dos.
    /// </summary>
    public ScanProgress? StartPriority(IReadOnlyList<string> targets)
    {
        lock (_lock)
        {
            // Ya hay uno suspendido: esperar a que éste termine antes de meter mano.
            if (_suspended is not null) return null;

            var active = _active;
            // A job already paused or finishing is not suspended again; the USB scan then starts
            // alongside nothing to interrupt.
            if (active?.Task is { IsCompleted: false } && active.Progress.Status == "running")
            {
                // Ya corre un análisis de USB: no se interrumpe a sí mismo.
                if (active.Progress.Kind == ScanSource.Usb) return null;

                // The gate only holds workers before their next file; files already in ScanAsync
                // finish first.
                active.Gate.Pause();
                active.Clock.Stop();
                active.Progress.Status = "paused";

                _suspended = active;
                _active    = null;

                history.Log("analisis", $"Análisis {Name(active.Progress.Kind)} en pausa para revisar un pendrive");
                events.Publish(new AgentEvent("scan-paused", $"Análisis {Name(active.Progress.Kind)} en pausa: primero se revisa el pendrive", Snapshot(active.Progress)));
            }

            // Launch throws when no path exists; the suspended job is released at once so it is
            // not left paused with nothing to resume it.
            try { return Launch(ScanSource.Usb, targets); }
            catch (ArgumentException) { ResumeSuspended(); throw; }
        }
    }

    ScanProgress Launch(ScanSource kind, IReadOnlyList<string>? customTargets)
    {
        var targets = kind switch
        {
            ScanSource.Quick or ScanSource.Scheduled => ScanTargets.Quick(),
            ScanSource.Full                          => ScanTargets.Full(),
            // Las rutas que no existen se descartan.
            _                                        => (customTargets ?? []).Where(p => File.Exists(p) || Directory.Exists(p)).ToList(),
        };

        if (targets.Count == 0)
            throw new ArgumentException("No hay rutas válidas para analizar");

        var job = new Job
        {
            Progress = new ScanProgress
            {
                JobId = history.StartScan(kind),
                Kind = kind,
                Targets = targets,
                Started = DateTimeOffset.Now,
            },
        };

        // Called under _lock from both Start and StartPriority, which keeps the one-active-job
        // rule.
        _active = job;
        Current = job.Progress;
        job.Task = Task.Run(() => RunAsync(job));

        events.Publish(new AgentEvent("scan-started", $"Análisis {Name(kind)} iniciado", new { job.Progress.JobId, Kind = kind.ToString(), targets }));
        return job.Progress;
    }

    public void Cancel()
    {
        lock (_lock)
        {
            if (_active is { Task: { IsCompleted: false } } a)
            {
                a.Cts.Cancel();
                return;
            }

            // Cancelar uno suspendido deja el que lo interrumpió libre del todo.
            if (_suspended is { } s)
            {
                _suspended = null;
                s.Cts.Cancel();
                // The gate must open after cancelling, otherwise workers waiting on it would only
                // leave through the token; opening it lets the job run its finally block.
                s.Gate.Resume();
            }
        }
    }

    /// <summary>Reanuda el análisis que se paró para pasar uno de mayor prioridad.</summary>
    void ResumeSuspended()
    {
        Job? s;
        lock (_lock)
        {
            s = _suspended;
            if (s is null) return;
            _suspended = null;
            _active    = s;
            Current    = s.Progress;

            s.Progress.Status = "running";
            s.Clock.Start();
            s.Gate.Resume();
        }

        history.Log("analisis", $"Análisis {Name(s.Progress.Kind)} reanudado");
        events.Publish(new AgentEvent("scan-resumed", $"Se reanuda el análisis {Name(s.Progress.Kind)}", Snapshot(s.Progress)));
    }

    async Task RunAsync(Job job)
    {
        var p = job.Progress;
        var ct = job.Cts.Token;
        job.Clock.Start();

        // Bounded to 1000 paths so a fast directory walk blocks instead of filling memory ahead of
        // slow scans.
        var files = Channel.CreateBounded<string>(1000);
        // Workers are clamped to 1..16 whatever the setting holds, e.g. 0 gives one worker and 40
        // gives sixteen.
        var workers = Math.Clamp(settings.Current.ScanParallelism, 1, 16);

        using var ticker = new PeriodicTimer(TimeSpan.FromMilliseconds(750));
        using var tickStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tick = Task.Run(async () =>
        {
            try
            {
                // Con la pausa activa se calla: la interfaz no debe seguir avanzando.
                while (await ticker.WaitForNextTickAsync(tickStop.Token))
                    if (!job.Gate.Paused)
                    {
                        p.ElapsedSeconds = job.Clock.Elapsed.TotalSeconds;
                        events.Publish(new AgentEvent("scan-progress", "", Snapshot(p)));
                    }
            }
            catch (OperationCanceledException) { }
        });

        async Task Producer()
        {
            try
            {
                foreach (var f in Enumerate(p.Targets))
                    await files.Writer.WriteAsync(f, ct);
            }
            finally { files.Writer.TryComplete(); }
        }

        async Task Scanner()
        {
            await foreach (var file in files.Reader.ReadAllAsync(ct))
            {
                // Checked before each file, so a pause takes effect between files and the elapsed
                // clock stops while waiting.
                await job.Gate.WaitAsync(ct);
                p.CurrentFile = file;
                var r = await scanner.ScanAsync(file, p.Kind, ct);
                switch (r.Verdict)
                {
                    case ScanVerdict.Infected:
                        Interlocked.Increment(ref p.Threats);
                        lock (p.Found) p.Found.Add(r);
                        break;
                    case ScanVerdict.Error:   Interlocked.Increment(ref p.Errors);  break;
                    case ScanVerdict.Skipped: Interlocked.Increment(ref p.Skipped); break;
                }
                // Infected and error results count as scanned; only skipped files are excluded.
                if (r.Verdict != ScanVerdict.Skipped) Interlocked.Increment(ref p.FilesScanned);
            }
        }

        try
        {
            try
            {
                // Any failure or cancellation in one worker or the producer ends the whole scan
                // with that status.
                await Task.WhenAll([.. Enumerable.Range(0, workers).Select(_ => Task.Run(Scanner, ct)), Task.Run(Producer, ct)]);
                lock (_lock) p.Status = "completed";
            }
            catch (OperationCanceledException) { p.Status = "cancelled"; }
            catch (Exception ex)
            {
                p.Status = "failed";
                history.Log("error", $"Análisis {p.JobId} falló: {ex.Message}");
            }
        }
        finally
        {
            job.Clock.Stop();
            p.ElapsedSeconds = job.Clock.Elapsed.TotalSeconds;
            p.CurrentFile = null;

            history.FinishScan(p.JobId, p.FilesScanned, p.Threats, p.Errors, p.Status);
            history.Log("analisis", $"Análisis {Name(p.Kind)} {Estado(p.Status)}: {p.FilesScanned} archivos, {p.Threats} amenazas");
            events.Publish(new AgentEvent("scan-finished",
                $"Análisis {Name(p.Kind)} {Estado(p.Status)}: {p.Threats} amenaza(s) en {p.FilesScanned} archivo(s)", Snapshot(p)));

            // The ticker stops only after the final event, so a last progress tick may still
            // arrive just before "scan-finished".
            tickStop.Cancel();
            await tick.ConfigureAwait(false);

            // A job cancelled while suspended may no longer be the active one; only the slot it
            // still owns is cleared. A job suspended just as its workers finished is over, so it
            // is no longer kept to be resumed.
            lock (_lock)
            {
                if (ReferenceEquals(_active, job)) _active = null;
                if (ReferenceEquals(_suspended, job)) _suspended = null;
            }

            // Si este análisis había interrumpido a otro de menor prioridad, ése se reanuda ahora.
            ResumeSuspended();
        }
    }

    public static IEnumerable<string> Enumerate(IEnumerable<string> targets)
    {
        // Reparse points are skipped so links and junctions cannot lead into loops or scan the
        // same tree twice; recursion is done by the explicit stack.
        var opts = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Offline };
        foreach (var t in targets)
        {
            // Un objetivo que es un archivo se analiza tal cual; no hay nada que recorrer.
            if (File.Exists(t)) { yield return t; continue; }

            var stack = new Stack<string>();
            stack.Push(t);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                if (ScanTargets.IsPseudoFs(dir)) continue;

                IEnumerable<string> files;
                // The file list is taken in full before yielding, so an error while listing drops
                // just that directory instead of failing the caller's foreach.
                try { files = Directory.EnumerateFiles(dir, "*", opts).ToList(); }
                catch { continue; }
                foreach (var f in files) yield return f;

                try { foreach (var sub in Directory.EnumerateDirectories(dir, "*", opts)) stack.Push(sub); }
                catch { /* sin permiso o borrado a media recolecta */ }
            }
        }
    }

    public static object Snapshot(ScanProgress p) => new
    {
        p.JobId,
        Kind = p.Kind.ToString(),
        p.Status,
        p.Started,
        p.Targets,
        p.FilesScanned,
        p.Threats,
        p.Errors,
        p.Skipped,
        p.CurrentFile,
        p.ElapsedSeconds,
        Found = Found(p),
    };

    /// <summary>
    /// Copies under the same lock workers use, so the event payload never sees the list mid-change.
    /// </summary>
    static List<FileScanResult> Found(ScanProgress p) { lock (p.Found) return [.. p.Found]; }

    public static string Name(ScanSource k) => k switch
    {
        ScanSource.Quick     => "rápido",
        ScanSource.Full      => "completo",
        ScanSource.Usb       => "de USB",
        ScanSource.Scheduled => "programado",
        _                    => "personalizado",
    };

    static string Estado(string s) => s switch
    {
        "completed" => "terminado",
        "cancelled" => "cancelado",
        "failed"    => "fallido",
        "paused"    => "en pausa",
        _           => s,
    };
}
