using System.Security.Cryptography;
using System.Text;

namespace LanviVan.Core;

/// <summary>
/// Escanea archivos: consulta el motor de detección local y aplica la política
/// configurada (cuarentena automática, nunca auto-eliminar). Si el archivo es de Windows,
/// no se toca nunca: se comunica y se deja («Detectado (archivo de Windows: no se tocó)»).
/// </summary>
public sealed class FileScanner(
    SettingsStore settings,
    AppPaths paths,
    QuarantineManager quarantine,
    HistoryStore history,
    EventHub events)
{
    /// <summary>
    /// A new client is built from the current settings on every use, so host or port changes apply
    /// to the next scan.
    /// </summary>
    private ClamdClient Client
    {
        get
        {
            var s = settings.Current;
            return new ClamdClient(s.ClamdHost, s.ClamdPort);
        }
    }

    /// <summary>¿El archivo está excluido por el usuario (carpeta de datos propia, ruta o extensión)?</summary>
    public bool IsExcluded(string path)
    {
        var s = settings.Current;
        var full = Normalize(path);
        // Everything under the app's own data folder is excluded, so its quarantine and logs are
        // never scanned back.
        if (full.StartsWith(Normalize(paths.Data), PathComparison)) return true; // nuestra cuarentena/logs
        if (s.ExcludedPaths.Any(p => !string.IsNullOrWhiteSpace(p) && full.StartsWith(Normalize(p), PathComparison)))
            return true;
        var ext = Path.GetExtension(path).TrimStart('.');
        // Extensions are compared without a leading dot and ignoring case, so ".EXE" in settings
        // matches "file.exe". Files without an extension never match.
        return ext.Length > 0 && s.ExcludedExtensions.Any(e => string.Equals(e.TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Escanea un archivo y, si hay amenaza, aplica la acción configurada (nunca borra).
    /// El archivo se abre en modo compartido para poder examinarlo aunque esté en uso;
    /// antes de aislarlo se llama a <paramref name="beforeQuarantine"/> (p. ej. para cerrar
    /// el programa que lo usa).
    /// </summary>
    public async Task<FileScanResult> ScanAsync(string path, ScanSource source, CancellationToken ct = default,
        Func<Task>? beforeQuarantine = null)
    {
        var s = settings.Current;
        var now = DateTimeOffset.Now;

        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists)
                return new FileScanResult(path, ScanVerdict.Skipped, null, "no existe (puede estar ya en cuarentena)", 0, source, now);
        }
        catch (Exception ex)
        {
            return new FileScanResult(path, ScanVerdict.Error, null, ex.Message, 0, source, now);
        }

        // Nada que analizar; y una tubería con nombre (las hay en /tmp) mide 0 y abrirla bloquearía para siempre.
        if (info.Length == 0)
            return new FileScanResult(path, ScanVerdict.Skipped, null, "vacío", 0, source, now);
        if (IsExcluded(path))
            return new FileScanResult(path, ScanVerdict.Skipped, null, "excluido", info.Length, source, now);
        // MaxFileSizeMb is converted to bytes with long arithmetic. For example, 100 becomes
        // 104857600.
        if (info.Length > s.MaxFileSizeMb * 1024L * 1024L)
            return new FileScanResult(path, ScanVerdict.Skipped, null, "supera el tamaño máximo", info.Length, source, now);

        EngineScan scan;
        try
        {
            // The file is opened in shared mode, so files held open by other programs can still be
            // scanned.
            await using var stream = QuarantineManager.OpenShared(path);
            scan = await Client.ScanStreamAsync(stream, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new FileScanResult(path, ScanVerdict.Error, null, ex.Message, info.Length, source, now);
        }

        // Los malware de scripts suelen ir codificados: se miran los fragmentos descifrados
        // además del archivo tal cual (el original entero lo acaba de examinar el motor).
        if (scan.Verdict == ScanVerdict.Clean && ScriptDecoder.IsScript(path))
        {
            // A null result means no text pass is done, for example for files larger than 4 MiB.
            var text = ScriptDecoder.ReadSmallText(path, 4L * 1024 * 1024);
            if (text is not null)
            {
                var verdict = await ScanTextAsync(text, ct, includeOriginal: false);
                if (verdict is not null)
                    scan = new EngineScan(ScanVerdict.Infected, verdict);
            }
        }

        // Applets Java: un .jar se inspecciona por separado.
        if (scan.Verdict == ScanVerdict.Clean && path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
        {
            var jar = JarInspector.Inspect(path);
            if (jar.IsMalicious)
            {
                var name = "TAV.Java." + (jar.MainClass ?? "desconocido") + " (" + jar.Score + ")";
                scan = new EngineScan(ScanVerdict.Infected, name);
                history.Log("amenaza", "JAR sospechoso: " + path + " -> " + string.Join(", ", jar.Signals));
            }
        }

        if (scan.Verdict != ScanVerdict.Infected)
            return new FileScanResult(path, scan.Verdict, null, scan.Error, info.Length, source, now);

        // The hash is computed only for infected files. This is the value the user's allow-list is
        // matched against, case-insensitively.
        var sha = await Sha256Async(path, ct);
        // An allow-listed hash turns an infected result into Clean, and no quarantine or detection
        // record follows.
        if (s.AllowedHashes.Contains(sha, StringComparer.OrdinalIgnoreCase))
            return new FileScanResult(path, ScanVerdict.Clean, null, "permitido por el usuario", info.Length, source, now);

        return await HandleThreatAsync(path, scan.Signature, sha, info.Length, source, beforeQuarantine, ct);
    }

    /// <summary>
    /// Mira un texto en memoria (p. ej. un script): se envía entero y, si no hay nada,
    /// cada fragmento descifrado. Devuelve el nombre de la amenaza.
    /// </summary>
    public async Task<string?> ScanTextAsync(string text, CancellationToken ct, bool includeOriginal = true)
    {
        if (includeOriginal)
        {
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(text));
            var whole = await Client.ScanStreamAsync(ms, ct);
            if (whole.Verdict == ScanVerdict.Infected) return whole.Signature;
        }
        foreach (var payload in ScriptDecoder.Payloads(text))
        {
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(payload));
            var s = await Client.ScanStreamAsync(ms, ct);
            // A hit on a decoded payload gets ".Oculto" appended, so hidden detections can be told
            // apart from direct ones.
            if (s.Verdict == ScanVerdict.Infected) return s.Signature + ".Oculto";
        }
        return null;
    }
    /// <summary>
    /// ¿El archivo está en Windows o en alguna de sus carpetas de sistema
    /// (System32, SysWOW64, WinSxS…)? No debe cerrarse el programa que lo usa
    /// (explorer.exe, svchost…): ni ponerse en cuarentena ni borrarse.
    /// Las rutas que contienen \Temp no cuentan como archivos de Windows.
    /// </summary>
    public static bool IsWindowsFile(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrEmpty(windir)) return false;
        var full = Normalize(path);
        // Normalize already ends windir with a separator, so a sibling folder whose name only
        // starts with it does not match. Any path containing \Temp is never treated as a Windows
        // file.
        return full.StartsWith(Normalize(windir), PathComparison)
            && !full.Contains(@"\Temp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Aplica la acción configurada a un archivo con amenaza.
    /// Los archivos del sistema Windows NUNCA se ponen en cuarentena ni se borran:
    /// se comunican y se dejan (ni se cierra su programa).
    /// </summary>
    private async Task<FileScanResult> HandleThreatAsync(string path, string signature, string sha, long size,
        ScanSource source, Func<Task>? beforeQuarantine, CancellationToken ct)
    {
        // Windows files return before beforeQuarantine runs, so their owning program is never
        // closed and nothing is moved.
        if (IsWindowsFile(path))
        {
            const string windowsAction = "Detectado (archivo de Windows: no se tocó)";
            var detected = DateTimeOffset.Now;
            history.AddDetection(detected, path, signature, sha, windowsAction, source, null);
            history.Log("amenaza", $"{signature} en {path} — {windowsAction}");
            events.Publish(new AgentEvent("threat", $"Aviso {signature}: {Path.GetFileName(path)} (archivo de Windows, no se tocó)",
                new { path, signature, sha256 = sha, action = windowsAction, source = source.ToString(), quarantineId = (string?)null }));
            return new FileScanResult(path, ScanVerdict.Infected, signature, null, size, source, detected);
        }

        var prefix = "";
        if (beforeQuarantine is not null)
        {
            try
            {
                // If closing the program fails, it is only logged and quarantine is still
                // attempted.
                await beforeQuarantine();
                prefix = "Programa cerrado · ";
            }
            catch (Exception ex)
            {
                history.Log("error", $"No se pudo cerrar el programa {path}: {ex.Message}");
            }
        }

        var action = "Detectado";
        string? qid = null;
        // Without AutoQuarantine the action stays "Detectado". Nothing is ever deleted here.
        if (settings.Current.AutoQuarantine)
        {
            try
            {
                var item = await quarantine.QuarantineAsync(path, signature, sha, ct);
                qid = item.Id;
                action = "En cuarentena";
            }
            catch (Exception ex)
            {
                action = "Detectado (no se pudo aislar)";
                history.Log("error", $"No se pudo poner en cuarentena {path}: {ex.Message}");
            }
        }

        action = prefix + action;
        var when = DateTimeOffset.Now;
        history.AddDetection(when, path, signature, sha, action, source, qid);
        history.Log("amenaza", $"{signature} en {path} — {action}");
        events.Publish(new AgentEvent("threat", $"Amenaza {signature}: {Path.GetFileName(path)}",
            new { path, signature, sha256 = sha, action, source = source.ToString(), quarantineId = qid }));

        return new FileScanResult(path, ScanVerdict.Infected, signature, null, size, source, when, qid);
    }

    /// <summary>SHA-256 del archivo en hexadecimal (minúsculas), leído en modo compartido.</summary>
    public static async Task<string> Sha256Async(string path, CancellationToken ct = default)
    {
        await using var stream = QuarantineManager.OpenShared(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Comparación de rutas adecuada al sistema: sin atender a mayúsculas en Windows;
    /// en los demás sistemas /home y /Home son rutas distintas.
    /// </summary>
    public static StringComparison PathComparison =>
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    public static string Normalize(string p)
    {
        try { p = Path.GetFullPath(p); } catch { /* ruta inválida: se usa tal cual */ }
        // A single trailing separator is always added, so StartsWith comparisons match whole
        // folder names only. For example, C:\Data gives "C:\Data\" and does not match C:\DataX.
        return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }
}
