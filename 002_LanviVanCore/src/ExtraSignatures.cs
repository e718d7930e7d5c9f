using System.Text;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

public sealed class ExtraSignatures(AppPaths paths, HistoryStore history, ILogger<ExtraSignatures> log)
{
    public const string Mirror = "https://mirror.rollernet.us/sanesecurity/";

    /// <summary>Firmas propias, publicadas en el servidor propio y no en el de Sanesecurity.</summary>
    public const string OwnFile = "firmas-propias.ldb";
    public const string OwnHashFile = "firmas-propias.hdb";
    public const string OwnIgnoreFile = "firmas-propias.ign2";

    /// <summary>Carpeta del servidor propio donde se publican las firmas propias y sus firmas digitales.</summary>
    public const string OwnBase = "https://descargas.example/repo/windows/antivirus/firmas/";

    /// <summary>URLs de las firmas propias, para mostrarlas al usuario.</summary>
    public const string OwnUrl = OwnBase + OwnFile;
    public const string OwnHashUrl = OwnBase + OwnHashFile;

    /// <summary>
    /// Los archivos del pack propio. Una lista CERRADA, no «lo que haya en el
    /// repositorio»: solo se aceptan estos, y encima lo descargado se comprueba
    /// con su firma (.firma) y se filtra antes de guardarlo (Clean).
    /// </summary>
    private static readonly string[] OwnFiles =
        [OwnFile, OwnHashFile, OwnIgnoreFile];

    /// <summary>Fuera de la carpeta de firmas: ya no carga nadie (no los usa ningún motor).</summary>
    public int RetireObsolete()
    {
        var gone = 0;
        foreach (var f in Retired)
        {
            try
            {
                var p = Path.Combine(paths.Signatures, f);
                if (File.Exists(p)) { File.Delete(p); gone++; }
            }
            catch { }
        }
        if (gone > 0) history.Log("actualizacion", "Se retiraron firmas extra que ya no se usan");
        return gone;
    }

    /// <summary>Carpeta intermedia donde se escriben las descargas antes de moverlas a su sitio.</summary>
    private string Staging => Path.Combine(paths.Lists, "firmas-extra");

    /// <summary>
    /// Ficheros retirados en versiones anteriores. Solo se usan para borrarlos al
    /// actualizar; no se descargan ni se cargan.
    /// </summary>
    public static readonly string[] Retired =
    [
    ];

    /// <summary>
    /// La lista de firmas extra que se descargan del mirror de Sanesecurity. Al descargar hay
    /// que quedarse solo con las líneas en formato (Clean lo valida): un índice o una respuesta
    /// atrapada por un portal no pueden acabar cargados en el antivirus.
    /// </summary>
    public static readonly string[] Files =
    [
        "sanesecurity.ftm",         // tipos de archivo poco habituales
        "sigwhitelist.ign2",        // obligatorio: sin él salen falsos positivos
        "badmacro.ndb",             // macros de Office maliciosas (VBA)
        "malwarehash.hsb",          // hashes de malware
        "rogue.hdb",                // antivirus falsos (scareware)
        "winnow_malware.hdb",
        "winnow_malware_links.ndb",
        "blurl.ndb",
        "phish.ndb",
        "shelter.ldb",
        "foxhole_generic.cdb",
        "foxhole_js.cdb",
    ];

    /// <summary>
    /// Peso máximo por archivo descargado del mirror: con margen sobre cualquier firma
    /// publicada, pero muy por debajo de una descarga que sirva para llenar el disco.
    /// </summary>
    private const long MaxFileSize = 64L * 1024 * 1024;

    /// <summary>
    /// Descarga las firmas de Sanesecurity <b>solo si han cambiado</b> en el servidor.
    /// Van a la carpeta de firmas y se cargan con el resto al recargar las firmas.
    /// </summary>
    public async Task<int> UpdateAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(Staging);
        var changed = 0;
        var errors = new List<string>();
        foreach (var f in Files)
        {
            var target = Path.Combine(paths.Signatures, f);
            try
            {
                // Sends the local file's write time so the mirror can answer "not modified". The
                // size cap stops an oversized response before it is kept.
                var (data, modified) = await Net.GetWithDateAsync(
                    Mirror + f, File.Exists(target) ? File.GetLastWriteTimeUtc(target) : null, ct,
                    maxBytes: MaxFileSize);
                // Null data means the server reported no change. The file is neither counted as
                // changed nor listed as an error.
                if (data is null) continue; // sin cambios: se mantiene lo que ya hay
                var clean = Clean(f, data, out var why);
                if (clean is null) { errors.Add($"{f}: {why}"); continue; }
                var tmp = Path.Combine(Staging, f);
                // Writing to staging first and then moving over the target means a failed write
                // never leaves a half-written file in the signatures folder.
                await File.WriteAllBytesAsync(tmp, clean, ct);
                File.Move(tmp, target, true);
                // Se guarda la fecha del servidor: la próxima consulta solo baja el archivo si cambió.
                File.SetLastWriteTimeUtc(target, (modified ?? DateTimeOffset.UtcNow).UtcDateTime);
                changed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { errors.Add($"{f}: {ex.Message}"); }
        }
        if (errors.Count > 0)
        {
            log.LogWarning("Firmas extra con problemas: {Errores}", string.Join("; ", errors));
            // The history entry shows only the first error. The full list goes to the warning log.
            history.Log("actualizacion", $"Firmas extra: {errors.Count} archivo(s) no se actualizaron ({errors[0]})");
        }
        if (changed > 0)
            history.Log("actualizacion", $"Firmas extra de Sanesecurity: {changed} archivo(s) actualizados");
        return changed;
    }

    /// <summary>
    /// Descarga y valida el pack propio. Si algo falla no borra nada:
    /// se mantiene el pack anterior y el antivirus sigue funcionando.
    /// </summary>
    public async Task<bool> UpdateOwnAsync(CancellationToken ct)
    {
        var changed = false;
        foreach (var file in OwnFiles)
        {
        var url = OwnBase + file;
        var target = Path.Combine(paths.Signatures, file);
        try
        {
            // Cada archivo por su cuenta: que falle el .ign2 no debe tirar abajo .ldb/.hdb.
            var (data, modified) = await Net.GetWithDateAsync(
                url, File.Exists(target) ? File.GetLastWriteTimeUtc(target) : null, ct,
                maxBytes: 4L * 1024 * 1024);
            if (data is null) continue; // sin cambios: se mantiene el pack que ya está
            var sigUrl = url + ".firma";
            // The signature file is always fetched unconditionally, so it matches the data just
            // downloaded.
            var sig = await Net.GetIfModifiedAsync(sigUrl, null, ct, maxBytes: 4096) ?? Array.Empty<byte>();
            // Verification runs on the raw download, before Clean. A pack that fails is skipped
            // and the installed copy stays as it is.
            if (!AppUpdater.VerifySignature("technical-antivirus-firmas", data, "1", Encoding.ASCII.GetString(sig)))
            {
                history.Log("error", $"Las firmas {file} no tienen una firma valida: no se instalaron");
                continue;
            }
            var clean = Clean(file, data, out var why);
            if (clean is null) { log.LogWarning("Firmas propias ({F}): {Why}", file, why); continue; }
            // Staging is created here, only once a file has passed verification and cleaning.
            Directory.CreateDirectory(Staging);
            var tmp = Path.Combine(Staging, file);
            await File.WriteAllBytesAsync(tmp, clean, ct);
            File.Move(tmp, target, true);
            File.SetLastWriteTimeUtc(target, (modified ?? DateTimeOffset.UtcNow).UtcDateTime);
            changed = true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { log.LogWarning(ex, "Firmas propias ({F})", file); }
        }
        if (changed) history.Log("actualizacion", "Firmas de Orbita Labs actualizadas");
        return changed;
    }

    /// <summary>¿Hay algún pack de firmas extra en la carpeta? (para avisar al usuario si faltan).</summary>
    public bool Installed => Files.Any(f => File.Exists(Path.Combine(paths.Signatures, f)))
                           || OwnFiles.Any(f => File.Exists(Path.Combine(paths.Signatures, f)));

    /// <summary>Borra los packs extra.</summary>
    public void Withdraw(string reason)
    {
        var gone = 0;
        // Retired names are included too, so withdrawing also removes leftovers from earlier
        // packs.
        foreach (var f in Files.Concat(OwnFiles).Concat(Retired))
        {
            try
            {
                var p = Path.Combine(paths.Signatures, f);
                if (File.Exists(p)) { File.Delete(p); gone++; }
            }
            catch { }
        }
        if (gone > 0) history.Log("actualizacion", $"Se retiraron las firmas extra ({reason})");
    }

    /// <summary>
    /// Deja solo las líneas de firmas con el formato de su extensión. Devuelve null (y el
    /// motivo) si el archivo está vacío, no es texto o hay demasiadas líneas inválidas.
    /// </summary>
    public static byte[]? Clean(string file, byte[] data, out string why)
    {
        why = "";
        if (data.Length == 0) { why = "vacío"; return null; }
        // Un binario NUNCA es un paquete de firmas.
        if (data.AsSpan().IndexOf((byte)0) >= 0) { why = "no es texto"; return null; }
        // Splitting on '\n' with TrimEntries also strips a trailing '\r', so CRLF and LF files
        // clean the same way. Blank lines and '#' comment lines never count as valid or invalid.
        var lines = Encoding.UTF8.GetString(data).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.StartsWith('#')).ToList();
        if (lines.Count == 0) { why = "sin firmas"; return null; }
        var ext = Path.GetExtension(file).ToLowerInvariant();
        // Each extension gets only a field-count or shape check, not a full parse. An extension
        // missing from this switch rejects every line, so the whole file comes back null.
        Func<string, bool> ok = ext switch
        {
            ".hdb" or ".hsb" => l => { var p = l.Split(':'); return p.Length >= 3 && p[0].Length is 32 or 40 or 64 && p[0].All(Uri.IsHexDigit); },
            ".ndb" => l => l.Split(':').Length >= 4,
            ".cdb" => l => l.Split(':').Length >= 10,
            ".ldb" => l => l.Split(';').Length >= 3,
            ".ftm" => l => l.Split(':').Length >= 6,
            ".ign2" => l => l.Length < 512 && !l.Contains(' '), // nombre de una firma a ignorar
            _ => _ => false
        };
        var firmas = lines.Where(ok).ToList();
        // No se rechaza un paquete por unas pocas líneas con el formato cambiado:
        // solo si hay que dudar del paquete ENTERO.
        if (firmas.Count == 0 || lines.Count - firmas.Count > Math.Max(5, lines.Count / 20))
        {
            why = $"{lines.Count - firmas.Count} de {lines.Count} líneas con formato inválido";
            return null;
        }
        // Only the accepted lines are written, joined with '\n' and ending in a newline, whatever
        // line endings the download used.
        return Encoding.UTF8.GetBytes(string.Join('\n', firmas) + "\n");
    }
}
