/*
 * Runs the agent's local control API: a cleanup switch or a staged-update switch can finish the
 * process before any host is built; otherwise it builds an ASP.NET Core host that can run as a
 * Windows service and listens only on localhost. Every request first passes a middleware that
 * checks the Host header and a shared token, and for non-GET methods also runs CallerCheck. Only
 * then does it reach the /api routes, which mostly forward to singleton components from dependency
 * injection. The /stream route relays EventHub events as server-sent events until the client
 * disconnects or the application stops.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanviVan.Agent;
using LanviVan.Core;

public class Program
{
    public static int Main(string[] args) => Run(args);

    private static int Run(string[] args)
    {
        // Cleanup restores the hosts file, removes the ransomware traps and unregisters the AMSI
        // bridge, then exits with 0 without starting the host. An error while restoring the hosts
        // file is swallowed so that the later steps still run.
        if (args.Contains("--limpiar"))
        {
            try { WebShield.Remove(WebShield.DefaultHostsPath()); } catch { }
            RansomwareGuard.RemoveAllTraps();
            AmsiBridge.Unregister();
            return 0;
        }

        // The update switch needs exactly four arguments. Any other count falls through to normal
        // startup, and the exit code comes from StagedUpdate.Apply.
        if (args.Length == 4 && args[0] == "--aplicar-actualizacion")
            return StagedUpdate.Apply(args[1], args[2], args[3]);

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Creating an event source can fail without administrative rights. The error is
                // ignored so the service still starts, and the event log provider added later uses
                // the same source name.
                if (!EventLog.SourceExists("Technical Antivirus"))
                    EventLog.CreateEventSource("Technical Antivirus", "Application");
            }
            catch { }
        }

        // These three objects are built before the host because the Kestrel port and the token
        // middleware need them before Build. The same paths and store instances are then
        // registered as singletons, so injected code shares them.
        var paths = new AppPaths();
        var store = new SettingsStore(paths);
        var token = ApiToken.LoadOrCreate(paths);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.Host.UseWindowsService(o => o.ServiceName = "LanviVan");
        // Shutdown waits up to 45 seconds for the hosted service and any open requests to finish.
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(45));

        builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        if (OperatingSystem.IsWindows())
            builder.Logging.AddEventLog(o => o.SourceName = "Technical Antivirus");

        // The port is read once at startup. PUT /settings always copies ApiPort back from the
        // current settings, so a request cannot change it.
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(store.Current.ApiPort));

        // These options also shape the events sent on /stream, because that route reads the same
        // serializer options.
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
            // Orígenes del WebView de Tauri en cada plataforma.
            p.WithOrigins("http://tauri.localhost", "https://tauri.localhost", "tauri://localhost", "http://localhost:1420")
             .AllowAnyHeader().AllowAnyMethod()));

        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton<HistoryStore>();
        builder.Services.AddSingleton<EventHub>();
        builder.Services.AddSingleton<QuarantineManager>();
        builder.Services.AddSingleton<FileScanner>();
        builder.Services.AddSingleton<ScanJobManager>();
        builder.Services.AddSingleton<RealtimeMonitor>();
        builder.Services.AddSingleton<RemovableDriveWatcher>();
        builder.Services.AddSingleton<EngineManager>();
        builder.Services.AddSingleton<Scheduler>();
        builder.Services.AddSingleton<ProcessGuard>();
        builder.Services.AddSingleton<RansomwareGuard>();
        builder.Services.AddSingleton<ExtraSignatures>();
        builder.Services.AddSingleton<BlockPageServer>();
        builder.Services.AddSingleton<WebShield>();
        builder.Services.AddSingleton<BackupVault>();
        builder.Services.AddSingleton<AppUpdater>();
        builder.Services.AddSingleton<TaskGuard>();
        builder.Services.AddSingleton<RecentRescanner>();
        builder.Services.AddSingleton<RunKeyGuard>();
        builder.Services.AddSingleton<AmsiBridge>();
        builder.Services.AddHostedService<AgentWorker>();

        var app = builder.Build();
        // CORS is applied before the token middleware, so it handles requests from the listed
        // WebView origins before the token is checked.
        app.UseCors();

        // Defensa en profundidad del firewall local:
        //  - la Host inválida también bloquea DNS-rebinding
        app.Use(async (ctx, next) =>
        {
            // Host excludes the port. Any host name other than these two gets 421, even when the
            // token is valid.
            var host = ctx.Request.Host.Host;
            if (host is not ("127.0.0.1" or "localhost")) { ctx.Response.StatusCode = 421; return; }
            // OPTIONS preflights go on without a token because browsers send them without custom
            // headers.
            if (HttpMethods.IsOptions(ctx.Request.Method)) { await next(); return; } // preflight CORS

            // The header is checked first, and the token query parameter is used only when the
            // header is missing.
            var provided = ctx.Request.Headers["X-TAV-Token"].FirstOrDefault() ?? ctx.Request.Query["token"].FirstOrDefault();
            // FixedTimeEquals compares the bytes without an early exit on the first mismatch, and
            // it returns false when the lengths differ. A missing token gives 401.
            if (provided is null || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(provided), System.Text.Encoding.UTF8.GetBytes(token)))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            // Órdenes que cambian el estado solo las da la propia AV: la GUI abierta o un
            // usuario que conozca el token (CLI, scripts de empresa). Cualquier otro
            // programa que lea el archivo recibe 403 y queda registrado.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !CallerCheck.IsTrusted(ctx, out var who))
            {
                ctx.RequestServices.GetRequiredService<HistoryStore>().Log("seguridad",
                    $"Se rechazó una orden a la API de {who ?? "un programa desconocido"}: {ctx.Request.Method} {ctx.Request.Path}");
                ctx.Response.StatusCode = 403;
                return;
            }
            await next();
        });

        var api = app.MapGroup("/api");

        api.MapGet("/status", (EngineManager engine, RealtimeMonitor rt, ProcessGuard pg, RansomwareGuard rw, WebShield web, ExtraSignatures extras,
            ScanJobManager jobs, HistoryStore h, SettingsStore s, QuarantineManager q) =>
        {
            var status = engine.Status();
            var settings = s.Current;
            // Signature age is in hours. When there is no signature date it is null, and the
            // stale-signature reason is not added.
            var age = status.SignatureDate is { } d ? (DateTimeOffset.UtcNow - d).TotalHours : (double?)null;
            var reasons = new List<string>();
            if (!status.Online) reasons.Add("El motor antivirus no está funcionando");
            if (!settings.RealtimeEnabled) reasons.Add("La protección en tiempo real está desactivada");
            if (age is > 72) reasons.Add("Las firmas tienen más de 3 días");

            // Posture order: the engine being offline or real-time protection being off gives
            // "risk". Otherwise any remaining reason, which can only be old signatures, gives
            // "warning". For example, online with real-time on and an age of 80 hours gives
            // "warning".
            var posture = !status.Online || !settings.RealtimeEnabled ? "risk" : reasons.Count > 0 ? "warning" : "protected";
            var job = h.Scans(1).FirstOrDefault();
            return Results.Ok(new
            {
                posture,
                reasons,
                engine = status,
                realTime = new { enabled = settings.RealtimeEnabled, active = rt.Active, watchedPaths = rt.WatchedPaths, filesScanned = rt.FilesScanned },
                processes = new { enabled = settings.ProcessProtection, active = pg.Active, programsChecked = pg.ProgramsChecked, programsBlocked = pg.ProgramsBlocked },
                ransomware = new { enabled = settings.RansomwareProtection, active = rw.Active, traps = rw.TrapCount, stopped = rw.Stopped },
                web = new { enabled = settings.WebProtection, active = web.Active, blocked = web.Blocked, lastFeedUpdate = h.Get("web.lastUpdate") },
                signatures = new { enabled = settings.ExtraSignatures, installed = extras.Installed },
                threats = h.ThreatCount(),
                quarantine = q.List().Count,
                lastScan = job,
                currentScan = jobs.IsRunning && jobs.Current is { } current ? ScanJobManager.Snapshot(current) : (object?)null,
                paused = jobs.Paused is { } p ? ScanJobManager.Snapshot(p) : (object?)null,
                app = typeof(Program).Assembly.GetName().Version?.ToString(3)
            });
        });

        api.MapPost("/scan", (ScanRequest req, ScanJobManager jobs) =>
        {
            // InvalidOperationException from Start maps to 409, and ArgumentException (including
            // its subclasses) maps to 400. Any other exception propagates.
            try { return Results.Ok(ScanJobManager.Snapshot(jobs.Start(req.Kind, req.Paths))); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        api.MapGet("/scan/current", (ScanJobManager jobs) =>
        {
            var current = jobs.Current;
            // 204 No Content means there is no current job object.
            return current is null ? Results.NoContent() : Results.Ok(ScanJobManager.Snapshot(current));
        });
        // Returns 202 whether or not a scan was running.
        api.MapPost("/scan/cancel", (ScanJobManager jobs) => { jobs.Cancel(); return Results.Accepted(); });
        api.MapPost("/scan/file", async (FileRequest req, FileScanner scanner, CancellationToken ct) =>
            Results.Ok(await scanner.ScanAsync(req.Path, ScanSource.Manual, ct)));

        // When the query omits limit, these list routes default to 200, 100 and 200 entries.
        api.MapGet("/detections", (HistoryStore h, int? limit) => h.Detections(limit ?? 200));
        api.MapGet("/scans", (HistoryStore h, int? limit) => h.Scans(limit ?? 100));
        api.MapGet("/events", (HistoryStore h, int? limit) => h.Events(limit ?? 200));

        api.MapGet("/quarantine", (QuarantineManager q) => q.List());
        // The quarantine item is looked up first, so an unknown id returns 404 before any settings
        // change or restore happens.
        api.MapPost("/quarantine/{id}/restore", async (string id, RestoreRequest req, QuarantineManager q, SettingsStore s, HistoryStore h, CancellationToken ct) =>
        {
            var item = q.Get(id);
            if (item is null) return Results.NotFound();

            // The body may be null. With Allow set, the hash is added once, with no duplicates,
            // before the restore, so it stays allowed even if the restore then throws.
            if (req?.Allow == true)
                s.Update(x => { if (!x.AllowedHashes.Contains(item.Sha256)) x.AllowedHashes.Add(item.Sha256); });

            var restored = await q.RestoreAsync(id, ct: ct);
            // The history entry is updated only after RestoreAsync returns, and it records whether
            // the hash was also allowed.
            h.SetDetectionAction(id, req?.Allow == true ? "Restaurado y permitido" : "Restaurado");
            h.Log("cuarentena", $"Restaurado {item.OriginalPath} → {restored}");
            return Results.Ok(new { path = restored });
        });
        api.MapDelete("/quarantine/{id}", (string id, QuarantineManager q, HistoryStore h) =>
        {
            var item = q.Get(id);
            if (item is null) return Results.NotFound();
            // The delete runs before the history updates, so an exception in Delete leaves the
            // detection action and the log unchanged.
            q.Delete(id);
            h.SetDetectionAction(id, "Eliminado");
            h.Log("cuarentena", $"Eliminado definitivamente {item.OriginalPath}");
            return Results.NoContent();
        });

        api.MapGet("/settings", (SettingsStore s) => s.Current);
        api.MapPut("/settings", (AvSettings incoming, SettingsStore s) =>
        {
            // Las claves nunca las decide una petición cualquiera.
            var current = s.Current;
            // Every field not copied here comes from the request body. Numeric limits are forced
            // into range: MaxFileSizeMb 5000 becomes 2000 and 0 becomes 1, an interval of 30
            // minutes becomes 60, and a parallelism of 32 becomes 16.
            incoming.ManagedEngine = current.ManagedEngine;
            incoming.ClamdHost = current.ClamdHost;
            incoming.ClamdPort = current.ClamdPort;
            incoming.ApiPort = current.ApiPort;
            incoming.UpdateChannel = current.UpdateChannel;
            incoming.MaxFileSizeMb = Math.Clamp(incoming.MaxFileSizeMb, 1, 2000);
            incoming.UpdateIntervalMinutes = Math.Max(60, incoming.UpdateIntervalMinutes);
            incoming.ScanParallelism = Math.Clamp(incoming.ScanParallelism, 1, 16);
            s.Save(incoming);
            // The response comes from the store after saving, so the client sees exactly what was
            // persisted.
            return Results.Ok(s.Current);
        });

        api.MapGet("/backup", (BackupVault b) => b.Status());
        // The backup runs in the background. The response is always 202, and the request never
        // sees the backup's failures.
        api.MapPost("/backup/run", (BackupVault b) => { _ = Task.Run(() => b.BackupNowAsync()); return Results.Accepted(); });
        api.MapGet("/backup/files", (BackupVault b, string? q, int? limit) => b.Files(q, limit ?? 300));
        api.MapGet("/backup/versions", (BackupVault b, string path) => b.Versions(path));
        api.MapPost("/backup/restore", (RestoreVersionRequest req, BackupVault b) =>
        {
            // Any restore failure becomes 400 with the exception message.
            try { return Results.Ok(new { restoredTo = b.Restore(req.VersionId) }); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        api.MapPost("/backup/restore-attack", (BackupVault b, HistoryStore h) =>
        {
            // The last attack time is read from history. If it is missing or cannot be parsed, the
            // response is 400; otherwise files are restored to versions from before that moment.
            return DateTimeOffset.TryParse(h.Get("ransomware.lastAttack"), out var at)
                ? Results.Ok(new { restored = b.RestoreBefore(at) })
                : Results.BadRequest(new { error = "No hay ataques registrados" });
        });

        api.MapGet("/amsi", (AmsiBridge a) => a.Status());
        api.MapPost("/amsi/test", async (AmsiBridge a, CancellationToken ct) => Results.Ok(await a.TestAsync(ct)));

        api.MapGet("/web/blocked", (WebShield w, int? limit) => w.RecentBlocked(limit ?? 50));
        api.MapPost("/web/test", async (WebShield w, CancellationToken ct) => Results.Ok(await w.TestAsync(ct)));

        api.MapGet("/app-update", (AppUpdater u) => u.Status());
        api.MapPost("/app-update/check", async (AppUpdater u, CancellationToken ct) =>
        {
            // TaskCanceledException is matched by the first filter, so timeouts get the offline
            // message. Other errors except OperationCanceledException get the innermost
            // exception's message.
            try { await u.CheckAsync(ct); return Results.Ok(u.Status()); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
            { return Results.BadRequest(new { error = "Sin conexión a internet. La protección sigue funcionando con las firmas de este equipo; la versión nueva se buscará cuando vuelva la conexión." }); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { return Results.BadRequest(new { error = "No se pudo consultar actualizaciones.example (" + ex.GetBaseException().Message + ")" }); }
        });
        api.MapPost("/app-update/install", (AppUpdater u) =>
        {
            // Installation starts in the background with all errors swallowed, and the route
            // returns 202 at once.
            _ = Task.Run(async () => { try { await u.InstallAsync(); } catch { } });
            return Results.Accepted();
        });

        // The update runs inside the request and returns the engine's message together with a
        // fresh status.
        api.MapPost("/update", async (EngineManager engine, CancellationToken ct) =>
            Results.Ok(new { message = await engine.UpdateAsync(manual: true, ct), status = engine.Status() }));

        api.MapGet("/stream", async (HttpContext ctx, EventHub hub, IHostApplicationLifetime life, CancellationToken requestCt) =>
        {
            // The linked token ends the stream when either the client disconnects or the
            // application starts stopping, so open streams do not hold up shutdown.
            using var both = CancellationTokenSource.CreateLinkedTokenSource(requestCt, life.ApplicationStopping);
            var ct = both.Token;
            ctx.Response.Headers.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            var json = ctx.RequestServices.GetRequiredService<Microsoft.Extensions.Options.IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions>>().Value.SerializerOptions;

            // A line starting with ":" is an SSE comment that clients ignore. Flushing sends the
            // headers and this line at once, so the client knows the connection is open before the
            // first event arrives.
            await ctx.Response.WriteAsync(": conectado\n\n", ct);
            await ctx.Response.Body.FlushAsync(ct);
            try
            {
                await foreach (var ev in hub.Subscribe(ct))
                {
                    // These options do not indent, so each event's JSON is one line and fits a
                    // single "data:" line followed by a blank line.
                    await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(ev, json) + "\n\n", ct);
                    await ctx.Response.Body.FlushAsync(ct);
                }
            }
            catch (OperationCanceledException) { }
        });

        // Run blocks until shutdown. Cancellation during shutdown is swallowed so the process
        // still exits with 0.
        try { app.Run(); }
        catch (OperationCanceledException) { }
        return 0;
    }
}
