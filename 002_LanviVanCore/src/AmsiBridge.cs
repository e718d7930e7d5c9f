using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LanviVan.Core;

/// <summary>
/// Protección real del motor de Windows para scripts y comandos: el proveedor
/// AMSI (dos DLL COM antimalware, de 64 y 32 bits) hace que PowerShell, los macros
/// de Office y WSH consulten a este agente antes de ejecutar el contenido.
/// El proveedor envía el contenido por una tubería con nombre y obedece la respuesta.
/// Limitación honesta: AMSI cubre lo que interpreta el motor de Windows; no es
/// un filtrado universal de todo ejecutable que arranca (para eso está la
/// vigilancia de archivos y el análisis bajo demanda).
/// </summary>
public sealed class AmsiBridge(SettingsStore settings, FileScanner scanner, EngineManager engine, HistoryStore history,
    EventHub events, ILogger<AmsiBridge> log)
{
    /// <summary>Tubería por la que habla con las DLL del proveedor.</summary>
    public const string PipeName = "LanviVan-amsi";
    /// <summary>Firma de la prueba controlada: TAV-PRUEBA-AMSI tal como la ve el motor (TAV.Prueba).</summary>
    public const string TestSignature = "TAV.Prueba.AMSI";

    public static readonly Guid Clsid = new("5c3a8e21-7d4b-4f6e-9a2c-1e8b7d3f6a90");

    /// <summary>
    /// Eight listeners wait at once, so up to eight scripts are checked in parallel while further
    /// clients queue for a free instance.
    /// </summary>
    private const int Servers = 8;          // atienden varios scripts a la vez; el resto espera
    /// <summary>
    /// Messages declared larger than 5 MiB are answered as clean without reading the body.
    /// </summary>
    private const int MaxMessage = 5 * 1024 * 1024;
    private static readonly TimeSpan CacheLife = TimeSpan.FromMinutes(30);
    private readonly Dictionary<string, DateTimeOffset> _cleanCache = [];   // SHA → fecha, para no repetir
    private readonly Dictionary<string, DateTimeOffset> _lastNotice = [];
    private long _checked;
    private long _blocked;

    /// <summary>Servicio: ciclo de registro + las tuberías que atiende el agente.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return;
        // The listeners start before the first registration, so the pipe is already answering once
        // Windows loads the DLLs.
        var serving = Enumerable.Range(0, Servers).Select(_ => Task.Run(() => ServeAsync(ct), ct)).ToArray();
        using var cycle = new PeriodicTimer(TimeSpan.FromSeconds(30));
        do
        {
            try
            {
                // Registration is rewritten every 30 seconds, which restores the keys if they are
                // removed and picks up new DLL paths after an update.
                if (settings.Current.AmsiProtection && FindDlls() is { } d)   // el instalador copia las DLL al lado del agente
                {
                    Register(d.Dll64, d.Dll32);
                    Registered = true;
                }
                else
                {
                    // Keys are removed even when this process never registered them, so turning
                    // the setting off also clears a registration left by an earlier run.
                    if (Registered || IsRegistered()) Unregister();   // quitar: pararlo no basta
                    Registered = false;
                }
                // Cleanup runs after registration so it knows which DLL pair is current and must
                // be kept.
                CleanupOldDlls();
            }
            catch (Exception e) { log.LogWarning(e, "Registro AMSI"); }
        } while (await cycle.WaitForNextTickAsync(ct));
        // Reached only after cancellation ends the timer loop; the listeners stop on the same
        // token.
        await Task.WhenAll(serving);
    }

    public object Status() => new { enabled = settings.Current.AmsiProtection, registered = Registered, checked_ = Checked, blocked = Blocked };

    public long Checked => Interlocked.Read(ref _checked);
    public long Blocked => Interlocked.Read(ref _blocked);
    /// <summary>Olvida los veredictos «limpio» (motor o firmas nuevas: algo bloqueado puede serlo ya).</summary>
    public void ForgetClean() { lock (_cleanCache) _cleanCache.Clear(); }
    public bool Registered { get; private set; }

    private static (string Dll64, string? Dll32)? FindDlls()
    {
        var root = AppContext.BaseDirectory;
        // The version is part of the file name, so each update brings a new path and the old files
        // can be deleted once they are no longer loaded.
        var version = AppUpdater.CurrentVersion;
        var d64 = Path.Combine(root, $"LanviVan.Amsi64-{version}.dll");
        var d32 = Path.Combine(root, $"LanviVan.Amsi32-{version}.dll");
        if (!File.Exists(d64)) return null;
        return (d64, File.Exists(d32) ? d32 : null);
    }

    private static void CleanupOldDlls()
    {
        var current = FindDlls();
        foreach (var path in Directory.EnumerateFiles(AppContext.BaseDirectory, "LanviVan.Amsi*")
            .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".old", StringComparison.OrdinalIgnoreCase)))
        {
            // The current pair is skipped; every other matching .dll or .old file is deleted, and
            // failures are ignored so a file still in use is tried again on the next cycle.
            if (current is { } d && (path == d.Dll64 || path == d.Dll32)) continue;   // la registrada: bloqueada por Windows
            try { File.Delete(path); } catch { }                                       // sueltas: inútiles
        }
    }

    // ── registro COM (imprescindible: sin él Windows no carga las DLL y el bloqueo no existe) ──

    /// <summary>Registro del CLSID y del proveedor en las dos vistas del registro (64 y 32 bits).</summary>
    [SupportedOSPlatform("windows")]
    private static void Register(string dll64, string? dll32)
    {
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            Write(hklm, dll64);
        if (dll32 != null)
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                Write(hklm, dll32);
    }

    [SupportedOSPlatform("windows")]
    private static void Write(RegistryKey hklm, string dll)
    {
        // COM keys use the braced upper-case form of the CLSID, for example {5C3A8E21-...}.
        var clsid = "{" + Clsid.ToString().ToUpperInvariant() + "}";
        using (var impl = hklm.CreateSubKey($@"SOFTWARE\Classes\CLSID\{clsid}"))
        {
            impl.SetValue("", "Technical Antivirus - proveedor AMSI");
            using var server = impl.CreateSubKey("InprocServer32");
            // Written only when the path changed, so an unchanged registration is not rewritten
            // every cycle.
            if (server.GetValue("") as string != dll) server.SetValue("", dll);   // ruta nueva tras actualizar
            // "Both" lets COM load the DLL into both single-threaded and multi-threaded
            // apartments.
            server.SetValue("ThreadingModel", "Both");
        }
        // This key under AMSI\Providers is what makes Windows load the CLSID as a provider; the
        // CLSID key alone is not enough.
        using var provider = hklm.CreateSubKey($@"SOFTWARE\Microsoft\AMSI\Providers\{clsid}");
        provider.SetValue("", "Technical Antivirus");
    }

    [SupportedOSPlatform("windows")]
    private static bool IsRegistered()
    {
        // Only the 64-bit view is checked; Unregister clears both views.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey($@"SOFTWARE\Microsoft\AMSI\Providers\{{{Clsid.ToString().ToUpperInvariant()}}}");
        return key != null;
    }

    public static void Unregister()
    {
        if (!OperatingSystem.IsWindows()) return;
        var clsid = "{" + Clsid.ToString().ToUpperInvariant() + "}";
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                // With false as the second argument, a missing key does not throw, so
                // unregistering twice is harmless.
                hklm.DeleteSubKeyTree($@"SOFTWARE\Microsoft\AMSI\Providers\{clsid}", false);
                hklm.DeleteSubKeyTree($@"SOFTWARE\Classes\CLSID\{clsid}", false);
            }
            catch { }
    }

    // ── tuberías ──

    [SupportedOSPlatform("windows")]
    private static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // AMSI consulta en el contexto del usuario que ejecuta el script
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        return security;
    }

    /// <summary>Atiende una consulta por tubería y la reabre de inmediato: nunca falta un servidor esperando.</summary>
    [SupportedOSPlatform("windows")]
    private async Task ServeAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // -1 allows any number of instances, so all eight listeners can share the same
                // name.
                pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 0, 0, Security());
            }
            catch (Exception e) { log.LogWarning(e, "Tubería AMSI"); await Task.Delay(5000, ct); continue; }
            try
            {
                try
                {
                    await pipe.WaitForConnectionAsync(ct);
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // If reading, scanning or replying takes longer than 1.8 s, the exception is
                    // logged, no byte is written and the pipe is closed.
                    cts.CancelAfter(TimeSpan.FromMilliseconds(1800));   // el proveedor espera poco: ante la duda, deja pasar
                    var malware = await HandleAsync(pipe, cts.Token);
                    // The reply is a single byte: 1 blocks, 0 allows.
                    await pipe.WriteAsync(new[] { (byte)(malware ? 1 : 0) }, cts.Token);
                    await pipe.FlushAsync(cts.Token);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception e) { log.LogDebug(e, "Consulta AMSI"); }
            }
            finally { if (pipe != null) await pipe.DisposeAsync(); }
        }
    }

    // ── cada mensaje: contenido + origen → análisis → veredicto ──

    private async Task<bool> HandleAsync(Stream pipe, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        await pipe.ReadExactlyAsync(lenBuf, ct);
        // The length prefix is read in machine byte order, which is little-endian on Windows x86
        // and x64.
        var len = BitConverter.ToInt32(lenBuf);
        // The two 2-byte string prefixes need at least 4 bytes, so a body of 4 bytes or fewer
        // cannot hold content; such requests are allowed.
        if (len <= 4 || len > MaxMessage) return false;
        var body = new byte[len];
        await pipe.ReadExactlyAsync(body, ct);
        var (app, name, content) = Parse(body);
        return await DecideAsync(app, name, content, ct);
    }

    /// <summary>Cabecera de la tubería: aplicación (UTF-16) y nombre de la sesión AMSI (UTF-16), cada uno con prefijo de 2 bytes.</summary>
    public static (string App, string Name, byte[] Content) Parse(byte[] body)
    {
        int p = 0;
        string Str()
        {
            // Prefixes count bytes, not characters. A prefix that runs past the body throws, and
            // the request gets no reply.
            var len = BitConverter.ToUInt16(body, p);
            p += 2;
            var text = Encoding.Unicode.GetString(body, p, len);
            p += len;
            return text;
        }
        var app = Str();
        var name = Str();
        // Whatever follows the two strings is the content; it may be empty.
        return (app, name, body[p..]);
    }

    /// <summary>Veredicto: true bloquea.</summary>
    public async Task<bool> DecideAsync(string app, string name, byte[] content, CancellationToken ct)
    {
        // When protection is off or the engine is offline, the request is allowed and not counted.
        if (!settings.Current.AmsiProtection || !engine.Status().Online) return false;
        Interlocked.Increment(ref _checked);
        var sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        // A clean verdict is reused for 30 minutes per content hash, so repeated scripts skip the
        // scan.
        lock (_cleanCache)
            if (_cleanCache.TryGetValue(sha, out var ok) && DateTimeOffset.Now - ok < CacheLife) return false;   // este mismo script ya pasó sin pegas
        var text = LooksUtf16(content) ? Encoding.Unicode.GetString(content) : Encoding.UTF8.GetString(content);
        var signature = await scanner.ScanTextAsync(text, ct, true);
        if (signature == null)
        {
            lock (_cleanCache)
            {
                // Past 20000 entries the whole cache is emptied, not trimmed, so the next scripts
                // are scanned again.
                if (_cleanCache.Count > 20000) _cleanCache.Clear();   // no crece sin fin
                _cleanCache[sha] = DateTimeOffset.Now;
            }
            return false;
        }
        else
        {
            Interlocked.Increment(ref _blocked);
            // A self-test hit raises only the test event and is never written to the history.
            if (signature.StartsWith(TestSignature, StringComparison.Ordinal))   // la prueba pedida desde Ajustes
                events.Publish(new AgentEvent("amsi-test", "Prueba de revisión de scripts: el código de prueba fue bloqueado", new { App = app }));
            else
            {
                // un script que Windows reintenta seguido no puede inundar el historial
                lock (_lastNotice)
                {
                    // A repeat within one minute is still blocked, but it is not recorded or
                    // announced again.
                    if (_lastNotice.TryGetValue(sha, out var at) && DateTimeOffset.Now - at < TimeSpan.FromMinutes(1)) return true;
                    _lastNotice[sha] = DateTimeOffset.Now;
                    if (_lastNotice.Count > 1000) _lastNotice.Clear();   // no crece sin fin
                }
                var item = "script en " + ShortApp(app) + (string.IsNullOrWhiteSpace(name) ? "" : $" ({name})");
                history.AddDetection(DateTimeOffset.Now, item, signature, sha, "Bloqueado antes de ejecutarse", ScanSource.Amsi);
                history.Log("amenaza", $"{signature} en un {item} — bloqueado antes de ejecutarse");
                events.Publish(new AgentEvent("threat", $"Amenaza {signature}: {item}", new { Item = item, DetectionName = signature, Sha256 = sha, Action = "Bloqueado antes de ejecutarse", Source = "Amsi" }));
            }
        }
        return true;
    }

    /// <summary>«powershell.exe_12345» → «powershell.exe»; algo irreconocible → «un programa».</summary>
    private static string ShortApp(string app)
    {
        // For example, "powershell.exe_12345" gives "powershell.exe"; names of 60 or more
        // characters fall back to the generic label.
        var exe = app.Split('_', 2)[0];   // AMSI mete el id del proceso detrás del nombre
        return exe.Length is > 0 and < 60 ? exe : "un programa";
    }

    /// <summary>¿Contenido en UTF-16 (sin BOM)? Los bytes nulos intercalados lo delatan.</summary>
    public static bool LooksUtf16(byte[] d)
    {
        var n = Math.Min(d.Length, 400);
        int zeros = 0;
        // Only the odd bytes are checked, which are the high bytes of UTF-16LE characters; for
        // mostly-ASCII text these are zero.
        for (int i = 1; i < n; i += 2) if (d[i] == 0) zeros++;
        // With 400 bytes there are 200 odd positions, and more than 200 × 0.6 = 120 of them must
        // be zero; fewer than 4 bytes never count as UTF-16.
        return n >= 4 && zeros > n / 2 * 0.6;
    }

    /// <summary>Botón de probar (Ajustes): ejecuta un comando que las firmas bloquean y lo despedaza con un truco sencillo.</summary>
    public async Task<object> TestAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return new { ok = false, detail = "Solo en Windows" };
        if (!settings.Current.AmsiProtection) return new { ok = false, detail = "La revisión de scripts está desactivada en Ajustes." };
        if (!Registered) return new { ok = false, detail = "La revisión de scripts todavía no está activa (se activa en menos de un minuto)." };
        // The test string is split in two and joined only when PowerShell evaluates it, so the
        // whole string is submitted to AMSI at run time.
        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
            ["-NoProfile", "-NonInteractive", "-Command", "$a = 'TECHNICAL-ANTIVIRUS-'; $b = 'PRUEBA-AMSI'; $q = [char]39; Invoke-Expression ($q + $a + $b + $q)"])
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Standard error is read before waiting for exit, so the process cannot stall on a full
        // pipe buffer.
        var err = await p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        // PowerShell reports an AMSI block with this error id; any other result counts as not
        // blocked.
        var stopped = err.Contains("ScriptContainedMaliciousContent", StringComparison.Ordinal);
        return new
        {
            ok = stopped,
            detail = stopped
                ? "La revisión de scripts funciona: Windows bloqueó el código de prueba antes de ejecutarlo."
                : "La revisión de scripts no bloqueó el código de prueba. Reinicia el equipo y vuelve a probar; si sigue igual, avísale a Norvale Labs.",
        };
    }
}
