/*
 * Keeps the installed program current by reading a release JSON from the configured channel,
 * comparing its version with the running one and applying a newer release. RunAsync drives the
 * loop: CheckAsync fills the shared _available release and the status fields, and InstallAsync,
 * serialized by a semaphore, either stages an incremental update for an agent process to apply or
 * downloads and starts a full installer. Every downloaded artifact must pass VerifySignature
 * before it is used. Before handing off, a marker file records the from and to versions and a
 * one-shot rescue task is scheduled. On the next start, AfterUpdate reads the marker, removes the
 * task and cleans up leftovers.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>Release del programa: el JSON, el instalador y su firma.</summary>
public sealed class AppRelease
{
    /// <summary>
    /// Compared with CurrentVersion by IsNewer and built into every signed message, so a signature
    /// made for one version does not verify another.
    /// </summary>
    public string Version { get; set; } = "";
    public string Fecha { get; set; } = "";
    public List<string> Notas { get; set; } = new();
    /// <summary>
    /// The installer URL is validated in InstallAsync even when the incremental package ends up
    /// being used, so a bad URL here blocks both paths.
    /// </summary>
    public AppInstaller Instalador { get; set; } = new();

    /// <summary>Actualización incremental: solo el programa + manifiesto firmado + delta por archivo.</summary>
    public AppInstaller? Paquete { get; set; }

    /// <summary>
    /// Used only when its URL passes the prefix check; otherwise InstallStagedAsync falls back to
    /// the whole Paquete.
    /// </summary>
    public AppInstaller? Manifiesto { get; set; }

    /// <summary>Versión que no se puede aplicar al vuelo: toca instalador.</summary>
    public bool RequiereInstalador { get; set; }
}

/// <summary>
/// Pairs a download URL with a base64 Ed25519 signature over the downloaded bytes, checked by
/// VerifySignature.
/// </summary>
public sealed class AppInstaller
{
    public string Url { get; set; } = "";
    public string Firma { get; set; } = "";
}

/// <summary>
/// Se mantiene al día solo. Cada cuatro horas consulta version.json y, si hay versión nueva, la descarga
/// (por archivos que cambian o con el instalador completo), comprueba su firma y la aplica.
/// </summary>
public sealed class AppUpdater(
    SettingsStore settings, AppPaths paths, HistoryStore history, EventHub events, ScanJobManager jobs, ILogger<AppUpdater> log)
{
    /// <summary>
    /// First field of the signed message, so a signature issued for another app id fails here.
    /// </summary>
    public const string App = "technical-antivirus";
    /// <summary>Página a la que va el botón «Descargar»: instalador completo de la última versión.</summary>
    public const string DownloadPage = "https://vendor.example/descargas/antivirus";
    /// <summary>
    /// The same name is registered by ScheduleRescueAsync, removed by the task's own script and
    /// unregistered by AfterUpdate.
    /// </summary>
    const string RescueTask = "LanviVan rescate";
    /// <summary>
    /// Keys are tried in turn, and a signature is accepted if any one of them verifies it.
    /// </summary>
    static readonly byte[][] Keys =
    [
        Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="),
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000")
    ];
    /// <summary>
    /// Case-insensitive matching lets lowercase JSON keys such as "version" bind to the PascalCase
    /// properties.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Single-permit semaphore that InstallAsync takes with a zero timeout, so a second caller gets
    /// a message at once instead of waiting.
    /// </summary>
    readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Shared by CheckAsync, InstallAsync and Status; the values set are idle, checking,
    /// downloading, installing and error.
    /// </summary>
    string _state = "idle";
    string? _message;
    /// <summary>
    /// Newer release found by the last CheckAsync, or null when up to date; InstallAsync reuses it
    /// without checking again.
    /// </summary>
    AppRelease? _available;

    /// <summary>Canal configurado: estable o pruebas.</summary>
    string Repo => "https://vendor.example/repo/windows/technical-antivirus" + (settings.Current.UpdateChannel == "pruebas" ? "-pruebas/" : "/");
    string Manifest => Repo + "version.json";
    /// <summary>
    /// Equal to Repo, so switching the channel also changes which download URLs are accepted.
    /// </summary>
    string AllowedPrefix => Repo;

    public static string CurrentVersion
    {
        get
        {
            // The informational version is preferred; otherwise the first three assembly version
            // parts are used, then "0.0.0".
            var asm = Assembly.GetEntryAssembly() ?? typeof(AppUpdater).Assembly;
            var v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? asm.GetName().Version?.ToString(3) ?? "0.0.0";
            // Build metadata after '+' is dropped, so "0.4.0-17b151e+abc" becomes "0.4.0-17b151e".
            return v.Split('+')[0];
        }
    }

    /// <summary>
    /// Written just before the installer or agent takes over, and read and deleted by AfterUpdate
    /// on the next start.
    /// </summary>
    string Marker => Path.Combine(paths.Data, "actualizacion.json");
    string Downloads => Path.Combine(paths.Data, "actualizaciones");

    /// <summary>Estado para la app.</summary>
    public object Status() => new
    {
        version = CurrentVersion,
        autoApp = settings.Current.AutoUpdateApp,
        state = _state,
        message = _message,
        nueva = _available is null ? null : new { _available.Version, _available.Fecha, _available.Notas },
        ultimaComprobacion = DateTimeOffset.TryParse(history.Get("app.lastCheck"), out var u) ? (DateTimeOffset?)u : null,
        downloadUrl = DownloadPage
    };

    public async Task RunAsync(CancellationToken ct)
    {
        // Cleanup after a restart runs before the first delay, so the rescue task is unregistered
        // as soon as the service is back.
        DeletePanelIntent();
        AfterUpdate();
        // Cancellation during this delay or the one at the end of the loop escapes RunAsync as
        // OperationCanceledException, because both delays are outside the try.
        await Task.Delay(TimeSpan.FromMinutes(2), ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await CheckAsync(ct);
                if (_available is not null && settings.Current.AutoUpdateApp)
                {
                    if (jobs.IsRunning)
                    {
                        // While a scan runs, the install is postponed; continue skips the
                        // four-hour wait, so the check repeats after one hour.
                        await Task.Delay(TimeSpan.FromHours(1), ct);
                        continue;
                    }

                    await InstallAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning(ex, "Actualización del programa"); }
            // Reached after a successful check, an install or a logged failure alike.
            await Task.Delay(TimeSpan.FromHours(4), ct);
        }
    }

    public async Task<AppRelease?> CheckAsync(CancellationToken ct)
    {
        _state = "checking";
        try
        {
            // The timestamp query makes each request URL unique. The response is capped at 256
            // KiB, and a null result counts as an error.
            var bytes = await Net.GetIfModifiedAsync(
                Manifest + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ct: ct, maxBytes: 256 * 1024) ?? throw new InvalidDataException("Respuesta vacía");
            // A leading byte-order mark is trimmed from the decoded text before parsing.
            var r = JsonSerializer.Deserialize<AppRelease>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'), Json)
                    ?? throw new InvalidDataException("version.json no es válido");
            // Only a parseable response updates lastCheck, in round-trip format so that Status can
            // parse it back.
            history.Set("app.lastCheck", DateTimeOffset.Now.ToString("O"));
            // For example, IsNewer("0.5.0", "0.4.9") is true, so the release is kept and
            // announced.
            _available = IsNewer(r.Version, CurrentVersion) ? r : null;
            _state = "idle"; _message = null;
            if (_available is not null)
                events.Publish(new AgentEvent("app-update",
                    $"Hay una versión nueva de Technical Antivirus: {r.Version}", Status()));
            return _available;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation skips this filter and leaves the state at "checking".
            _state = "error"; _message = "No se pudo consultar vendor.example";
            throw;
        }
    }

    /// <summary>Descarga y aplica la versión disponible; el instalador mata este proceso y lo reemplaza.</summary>
    public async Task<string> InstallAsync(CancellationToken ct = default)
    {
        if (!await _lock.WaitAsync(0, ct)) return "Ya se está actualizando";
        try
        {
            // With no cached release the check runs now, and its exceptions reach the catch below.
            _available ??= await CheckAsync(ct);
            if (_available is null) return "Ya tienes la última versión";
            var r = _available;
            // URLs outside the channel repo or containing ".." are rejected before any download.
            if (!r.Instalador.Url.StartsWith(AllowedPrefix, StringComparison.Ordinal) || r.Instalador.Url.Contains(".."))
                throw new InvalidDataException("La dirección de descarga no es de vendor.example");

            // A version recorded as failed on this machine is not retried; a message is returned
            // instead of an exception.
            if (StagedUpdate.FailedBefore(paths, r.Version))
            {
                _state = "error";
                _message = $"La versión {r.Version} no se pudo instalar en este equipo; sigue la {CurrentVersion}, que funciona.";
                return _message;
            }

            var pkg = r.Paquete;
            // The incremental path needs a package, no installer requirement, Windows, and an
            // existing program executable in the install directory.
            if (pkg is not null && !r.RequiereInstalador && OperatingSystem.IsWindows()
                && File.Exists(Path.Combine(StagedUpdate.InstallDir, "technical-antivirus.exe")))
                return await InstallStagedAsync(r, pkg, ct);

            // Sin paquete incremental aplicable: se descarga el instalador completo, con su firma.
            _state = "downloading";
            _message = $"Descargando la versión {r.Version}…";
            events.Publish(new AgentEvent("app-update", _message, Status()));
            var bytes = await Net.GetIfModifiedAsync(r.Instalador.Url, ct: ct, maxBytes: 400L * 1024 * 1024)
                        ?? throw new InvalidDataException("Descarga vacía");
            // Checked before anything is written to disk. Setting the error state here makes the
            // catch filter below keep this message.
            if (!VerifySignature(bytes, r.Version, r.Instalador.Firma))
            {
                _state = "error";
                _message = "La descarga no tiene una firma válida de Northwind Labs: no se instaló.";
                history.Log("error", _message);
                throw new InvalidDataException(_message);
            }

            Directory.CreateDirectory(Downloads);
            // Old downloads are removed first, and files that cannot be deleted are skipped.
            foreach (var old in Directory.EnumerateFiles(Downloads))
                try { File.Delete(old); }
                catch { }
            var exe = Path.Combine(Downloads, $"TechnicalAntivirus-{r.Version}-setup.exe");
            await File.WriteAllBytesAsync(exe, bytes, ct);
            // Lets the restarted process detect that an update was attempted and which version it
            // targeted.
            File.WriteAllText(Marker, JsonSerializer.Serialize(new { from = CurrentVersion, to = r.Version, at = DateTimeOffset.Now }));

            _state = "installing"; _message = $"Instalando la versión {r.Version}…";
            history.Log("actualizacion", $"Actualizando el programa de {CurrentVersion} a {r.Version}");
            events.Publish(new AgentEvent("app-update", _message, Status()));

            await Task.Delay(1500, ct);
            // On other systems, the installer and marker are written but nothing is started.
            if (!OperatingSystem.IsWindows()) return _message;
            // Si el instalador queda a medias, la tarea de rescate vuelve a arrancar el servicio.
            await ScheduleRescueAsync(ct);
            // The installer is started silently and not awaited; the method returns while it runs.
            Process.Start(new ProcessStartInfo(exe, "/S /UPDATE") { UseShellExecute = false, CreateNoWindow = true });
            return _message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException && _state != "error")
        {
            // Failures that already set the error state, such as a bad signature, skip this branch
            // and keep their own message.
            _state = "error";
            _message = "No se pudo actualizar: " + ex.Message;
            throw;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Actualización incremental: con un manifiesto firmado se bajan solo los archivos que cambiaron; si no,
    /// el paquete entero. El agente de la carpeta preparada aplica los cambios.
    /// </summary>
    async Task<string> InstallStagedAsync(AppRelease r, AppInstaller pkg, CancellationToken ct)
    {
        if (!pkg.Url.StartsWith(AllowedPrefix, StringComparison.Ordinal) || pkg.Url.Contains(".."))
            throw new InvalidDataException("La dirección de descarga no es de vendor.example");
        _state = "downloading"; _message = $"Preparando la versión {r.Version} en segundo plano…";
        events.Publish(new AgentEvent("app-update", _message, Status()));

        var man = r.Manifiesto;
        string staging;
        // Without a manifest whose URL passes the same check, the whole package is downloaded
        // instead.
        if (man is not null && man.Url.StartsWith(AllowedPrefix, StringComparison.Ordinal) && !man.Url.Contains(".."))
        {
            // A 1 MiB cap applies to the manifest. Its signature is checked before any file is
            // requested by hash.
            var manifestBytes = await Net.GetIfModifiedAsync(man.Url, ct: ct, maxBytes: 1024 * 1024)
                                ?? throw new InvalidDataException("Descarga vacía");
            if (!VerifySignature(manifestBytes, r.Version, man.Firma))
                throw BadSignature();

            // Cada archivo se pide por su sha256, que viene en el manifiesto firmado.
            var (dir, fetched, bytesFetched) = await StagedUpdate.PrepareDeltaAsync(
                manifestBytes, r.Version, paths, StagedUpdate.InstallDir,
                async (sha, c) => await Net.GetIfModifiedAsync(Repo + "archivos/" + sha + ".gz", ct: c, maxBytes: 400L * 1024 * 1024)
                                  ?? throw new InvalidDataException("Descarga vacía"),
                ct);
            // The byte count is converted with 1048576, so it is logged in MiB.
            log.LogInformation("Versión {V}: {N} archivo(s) descargados ({MB:F1} MB)", r.Version, fetched, bytesFetched / 1048576.0);
            staging = dir;
        }
        else
        {
            var data = await Net.GetIfModifiedAsync(pkg.Url, ct: ct, maxBytes: 400L * 1024 * 1024)
                       ?? throw new InvalidDataException("Descarga vacía");
            if (!VerifySignature(data, r.Version, pkg.Firma))
                throw BadSignature();
            // The synchronous Prepare runs on the thread pool.
            staging = await Task.Run(() => StagedUpdate.Prepare(data, r.Version, paths), ct);
        }

        // This count only feeds the log and history line; the agent decides what it applies.
        var changed = StagedUpdate.Changed(StagedUpdate.ReadManifest(staging), StagedUpdate.InstallDir);
        log.LogInformation("Versión {V} lista: {N} archivo(s) cambian", r.Version, changed.Count);
        File.WriteAllText(Marker, JsonSerializer.Serialize(new { from = CurrentVersion, to = r.Version, at = DateTimeOffset.Now }));

        _state = "installing";
        _message = $"Aplicando la versión {r.Version} (unos segundos)…";
        history.Log("actualizacion", $"Actualizando el programa de {CurrentVersion} a {r.Version} ({changed.Count} archivo(s))");
        events.Publish(new AgentEvent("app-update", _message, Status()));

        await Task.Delay(1500, ct);
        // No Windows check is needed here because InstallAsync only takes this path on Windows.
        await ScheduleRescueAsync(ct);
        // The agent runs from the staging folder, with that folder as its working directory, and
        // receives the staging path, install directory and version.
        Process.Start(new ProcessStartInfo(Path.Combine(staging, "agente", "LanviVan.Agent.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = staging,
            ArgumentList = { "--aplicar-actualizacion", staging, StagedUpdate.InstallDir, r.Version }
        });
        return _message;
    }

    /// <summary>
    /// Returns the exception for the caller to throw after setting the error state, so
    /// InstallAsync's catch filter does not replace the message.
    /// </summary>
    InvalidDataException BadSignature()
    {
        _state = "error";
        _message = "La descarga no tiene una firma válida de Northwind Labs: no se instaló.";
        history.Log("error", _message);
        return new InvalidDataException(_message);
    }

    /// <summary>
    /// Si la actualización fallara a la mitad, el servicio se quedaría parado. Una tarea programada como SYSTEM,
    /// cinco minutos después, detiene lo que quede del instalador, vuelve a arrancar el servicio y se borra sola.
    /// </summary>
    static async Task ScheduleRescueAsync(CancellationToken ct)
    {
        // The script stops processes under the downloads folder, sets service recovery (restart
        // after 5, 5 and 30 seconds, failure count reset after a day), sets automatic start,
        // starts the service and unregisters its own task.
        var s = "Get-Process | Where-Object { $_.Path -like '*\\LanviVan\\actualizaciones\\*' } | Stop-Process -Force; " +
            "& sc.exe failure LanviVan reset= 86400 actions= restart/5000/restart/5000/restart/30000; " +
            "& sc.exe config LanviVan start= auto; " +
            "Start-Service LanviVan; " +
            $"Unregister-ScheduledTask -TaskName '{RescueTask}' -Confirm:$false";
        // UTF-16LE base64 is the form -EncodedCommand expects, so the nested script needs no quote
        // escaping.
        var b = Convert.ToBase64String(Encoding.Unicode.GetBytes(s));
        // Registers a one-shot SYSTEM task five minutes ahead; -Force replaces any task with the
        // same name.
        await PowerShellAsync(
            $"$a = New-ScheduledTaskAction -Execute 'powershell.exe' -Argument '-NoProfile -NonInteractive -EncodedCommand {b}'; " +
            $"$t = New-ScheduledTaskTrigger -Once -At (Get-Date).AddMinutes(5); " +
            $"$p = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest; " +
            $"Register-ScheduledTask -TaskName '{RescueTask}' -Action $a -Trigger $t -Principal $p -Force | Out-Null",
            ct);
    }

    /// <summary>
    /// Runs an encoded script and waits up to 60 seconds. On timeout it stops waiting without
    /// killing the process, while caller cancellation still propagates.
    /// </summary>
    static async Task PowerShellAsync(string script, CancellationToken ct)
    {
        var b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        using var p = Process.Start(new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64)
        { UseShellExecute = false, CreateNoWindow = true });
        // Process.Start can return null; in that case there is nothing to wait for.
        if (p is null) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
    }

    void AfterUpdate()
    {
        // No marker means an ordinary start, so none of the cleanup runs.
        if (!File.Exists(Marker)) return;
        // El programa volvió a arrancar: la tarea de rescate ya no hace falta.
        if (OperatingSystem.IsWindows())
            PowerShellAsync($"Unregister-ScheduledTask -TaskName '{RescueTask}' -Confirm:$false -ErrorAction SilentlyContinue", CancellationToken.None);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Marker));
            var to = doc.RootElement.GetProperty("to").GetString();
            // The marker is deleted right after reading, so later starts do not repeat this work.
            File.Delete(Marker);
            foreach (var old in Directory.Exists(Downloads) ? Directory.EnumerateFiles(Downloads) : [])
                try { File.Delete(old); }
                catch { }
            // Files go at once, but staging directories are deleted three minutes later in the
            // background.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMinutes(3));
                foreach (var dir in Directory.Exists(Downloads) ? Directory.EnumerateDirectories(Downloads) : [])
                    try { Directory.Delete(dir, true); }
                    catch { }
            });
            // A success is recorded only when the running version equals the target; otherwise the
            // cleanup still happens silently.
            if (to == CurrentVersion)
            {
                history.Log("actualizacion", $"Programa actualizado a la versión {CurrentVersion}");
                events.Publish(new AgentEvent("app-update",
                    $"Technical Antivirus se actualizó a la versión {CurrentVersion}", Status()));
            }

            // Vuelve a abrir el panel, oculto, en las sesiones activas.
            if (OperatingSystem.IsWindows())
            {
                // The panel executable is looked up one directory above the service's base
                // directory.
                var panel = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "technical-antivirus.exe"));
                if (File.Exists(panel))
                    UserSession.LaunchInActiveSessions(panel, "--oculto");
            }
        }
        catch (Exception ex) { log.LogWarning(ex, "Después de actualizar"); }
    }

    /// <summary>Borra el archivo consola.json que dejó el panel.</summary>
    void DeletePanelIntent()
    {
        // Errors are ignored; a missing file is not an error for File.Delete.
        try { File.Delete(Path.Combine(paths.Data, "consola.json")); }
        catch { }
    }

    /// <summary>Firma Ed25519 en base64 sobre «app|versión|sha256».</summary>
    public static bool VerifySignature(byte[] data, string version, string signatureB64)
        => VerifySignature(App, data, version, signatureB64);

    /// <summary>La firma depende de la aplicación: la de un plugin no vale para el programa ni al revés.</summary>
    public static bool VerifySignature(string app, byte[] data, string version, string signatureB64)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureB64.Trim()); } catch { return false; }
        // Ed25519 signatures are 64 bytes, and any other length is rejected before hashing.
        if (sig.Length != 64) return false;
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
        // The signed text is like "technical-antivirus|0.5.0|" followed by the lowercase hex
        // SHA-256 of the data.
        var msg = Encoding.UTF8.GetBytes($"{app}|{version}|{sha}");
        foreach (var k in Keys)
        {
            // A new signer is initialized for each key before the message is fed to it.
            var v = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            v.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(k));
            v.BlockUpdate(msg, 0, msg.Length);
            if (v.VerifySignature(sig)) return true;
        }
        return false;
    }

    /// <summary>Compara versiones tipo 0.4.0-17b151e; lo que va tras el guion no cuenta.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        // "0.4.0-17b151e" gives [0,4,0]; non-numeric parts count as 0.
        static int[] Parts(string v) => v.Split('-')[0].Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var a = Parts(candidate);
        var b = Parts(current);
        // Missing parts count as 0, so "1.2" equals "1.2.0", and "1.10" beats "1.9" because parts
        // compare as numbers.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        // Equal versions are not newer.
        return false;
    }
}
