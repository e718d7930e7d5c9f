using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanviVan.Core;

/// <summary>
/// Actualización por carpeta preparada: la versión nueva se deja en &lt;datos&gt;/actualizaciones/&lt;versión&gt;
/// (con su manifiesto al lado, &lt;versión&gt;.json) y el agente de esa carpeta copia a la instalación solo lo que cambia.
/// </summary>
public static class StagedUpdate
{
    /// <summary>Un archivo de la versión: ruta relativa (con /) y sha256 en hexadecimal.</summary>
    public sealed record Entry(string Ruta, string Sha256);

    private sealed record Manifest(string Version, List<Entry> Archivos);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true
    };

    /// <summary>Carpeta de instalación: la que está encima de la del agente.</summary>
    public static string InstallDir => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));

    private static string FailedFile(AppPaths paths) => Path.Combine(paths.Data, "actualizaciones-fallidas.txt");

    /// <summary>Verdadero si esta versión ya falló al aplicarse en este equipo.</summary>
    public static bool FailedBefore(AppPaths paths, string version)
        => File.Exists(FailedFile(paths)) && File.ReadAllLines(FailedFile(paths)).Contains(version);

    /// <summary>Paquete completo (zip del árbol de instalación): se descomprime y se escribe su manifiesto.</summary>
    public static string Prepare(byte[] package, string version, AppPaths paths)
    {
        var dir = NewStaging(paths, version);
        using (var zip = new ZipArchive(new MemoryStream(package)))
            zip.ExtractToDirectory(dir);
        var files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => new Entry(Path.GetRelativePath(dir, f).Replace('\\', '/'), Hash(f)))
            .OrderBy(e => e.Ruta, StringComparer.Ordinal).ToList();
        File.WriteAllText(dir + ".json", JsonSerializer.Serialize(new Manifest(version, files), Json));
        return dir;
    }

    /// <summary>
    /// Con el manifiesto firmado: lo que ya está instalado con el mismo sha256 se copia de la instalación,
    /// el resto se pide a <paramref name="fetch"/> (gzip) y se comprueba su sha256 antes de guardarlo.
    /// </summary>
    public static async Task<(string Dir, int Fetched, long BytesFetched)> PrepareDeltaAsync(byte[] manifest, string version, AppPaths paths,
        string installDir, Func<string, CancellationToken, Task<byte[]>> fetch, CancellationToken ct)
    {
        var entries = Parse(manifest);
        var dir = NewStaging(paths, version);
        var fetched = 0;
        long bytes = 0;
        foreach (var e in entries)
        {
            var target = Path.Combine(dir, e.Ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (IsInstalled(e, installDir))
            {
                File.Copy(Path.Combine(installDir, e.Ruta), target);
                continue;
            }

            var gz = await fetch(e.Sha256, ct);
            fetched++;
            bytes += gz.Length;
            using var data = new MemoryStream();
            using (var unzip = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
                await unzip.CopyToAsync(data, ct);
            var content = data.ToArray();
            if (!Same(Convert.ToHexStringLower(SHA256.HashData(content)), e.Sha256))
                throw new InvalidDataException($"El archivo descargado {e.Ruta} no coincide con el manifiesto");
            await File.WriteAllBytesAsync(target, content, ct);
        }

        await File.WriteAllBytesAsync(dir + ".json", manifest, ct);
        return (dir, fetched, bytes);
    }

    /// <summary>El manifiesto escrito junto a la carpeta preparada.</summary>
    public static List<Entry> ReadManifest(string staging)
        => Parse(File.ReadAllBytes(Path.TrimEndingDirectorySeparator(staging) + ".json"));

    /// <summary>Las entradas cuyo archivo instalado falta o es distinto.</summary>
    public static List<Entry> Changed(List<Entry> manifest, string installDir)
        => manifest.Where(e => !IsInstalled(e, installDir)).ToList();

    /// <summary>El archivo de la entrada ya está instalado con su mismo sha256.</summary>
    private static bool IsInstalled(Entry e, string installDir)
    {
        var f = Path.Combine(installDir, e.Ruta);
        return File.Exists(f) && Same(Hash(f), e.Sha256);
    }

    /// <summary>
    /// --aplicar-actualizacion: copia a la instalación lo que cambia, apartando antes cada archivo como .old
    /// (una DLL cargada se puede renombrar, no sobrescribir). Si algo falla, vuelve a dejar lo de antes,
    /// anota la versión como fallida y devuelve 1.
    /// </summary>
    public static int Apply(string staging, string installDir, string version)
    {
        var done = new List<(string Target, string? Old)>();
        var code = 0;
        if (OperatingSystem.IsWindows()) StopWindows();
        try
        {
            foreach (var e in Changed(ReadManifest(staging), installDir))
            {
                var target = Path.Combine(installDir, e.Ruta);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                string? old = null;
                if (File.Exists(target))
                {
                    old = target + ".old";
                    File.Move(target, old, true);
                }
                done.Add((target, old));
                File.Copy(Path.Combine(staging, e.Ruta), target);
            }

            foreach (var (_, old) in done)
                if (old is not null)
                    try { File.Delete(old); }
                    catch { }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"No se pudo aplicar la versión {version}: {ex.Message}");
            for (var i = done.Count - 1; i >= 0; i--)
                try
                {
                    if (File.Exists(done[i].Target)) File.Delete(done[i].Target);
                    if (done[i].Old is { } old) File.Move(old, done[i].Target);
                }
                catch { }
            File.AppendAllLines(FailedFile(new AppPaths()), [version]);
            code = 1;
        }

        if (OperatingSystem.IsWindows()) Sc("start LanviVan");
        return code;
    }

    private static string NewStaging(AppPaths paths, string version)
    {
        var dir = Path.Combine(paths.Data, "actualizaciones", version);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        return Directory.CreateDirectory(dir).FullName;
    }

    private static List<Entry> Parse(byte[] manifest)
        => JsonSerializer.Deserialize<Manifest>(manifest, Json)?.Archivos ?? throw new InvalidDataException("El manifiesto no es válido");

    private static string Hash(string file)
    {
        using var s = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(s));
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Para el servicio (espera hasta un minuto a que se detenga) y cierra el panel.</summary>
    private static void StopWindows()
    {
        Sc("stop LanviVan");
        for (var i = 0; i < 60 && !Sc("query LanviVan").Contains("STOPPED"); i++) Thread.Sleep(1000);
        foreach (var p in Process.GetProcessesByName("technical-antivirus"))
            try { p.Kill(); p.WaitForExit(5000); }
            catch { }
    }

    private static string Sc(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("sc.exe", args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
        catch { return ""; }
    }
}
