/*
 * Tests for staged self-updates, run against a fake install folder where a.txt is out of date,
 * b.txt already matches and an extra agente/viejo.dll must survive. Updates are staged either from
 * a full zip or as a delta that fetches gzip blobs by SHA-256, and the staged tree is then applied
 * through Program.Main or StagedUpdate.Apply. Each test gets its own data and install folders.
 * TAV_DATA points at that data folder while the test runs, so the failure records written by Apply
 * land there. Dispose restores the variable and deletes both folders.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanviVan.Core;

namespace LanviVan.Tests;

public sealed class StagedUpdateTests : IDisposable
{
    private readonly AppPaths _paths = TestEnv.Data();
    private readonly string _install = TestEnv.Scratch();
    /// <summary>
    /// The previous value is kept so that Dispose can restore it, even when it was unset.
    /// </summary>
    private readonly string? _oldData = Environment.GetEnvironmentVariable("TAV_DATA");

    // Versión nueva: a.txt cambia, b.txt sigue igual, agente/n.txt es nuevo.
    private static readonly Dictionary<string, string> NewTree = new()
    {
        ["a.txt"] = "a nueva", ["b.txt"] = "b igual", ["agente/n.txt"] = "n nueva"
    };

    public StagedUpdateTests()
    {
        Directory.CreateDirectory(Path.Combine(_install, "agente"));
        File.WriteAllText(Path.Combine(_install, "a.txt"), "a vieja");
        File.WriteAllText(Path.Combine(_install, "b.txt"), "b igual");
        File.WriteAllText(Path.Combine(_install, "agente", "viejo.dll"), "sigue");
        Environment.SetEnvironmentVariable("TAV_DATA", _paths.Data);   // Apply anota los fallos en new AppPaths()
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TAV_DATA", _oldData);
        Directory.Delete(_paths.Data, true);
        Directory.Delete(_install, true);
    }

    private string PrepareFromZip()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (ruta, text) in NewTree)
                using (var w = new StreamWriter(zip.CreateEntry(ruta).Open())) w.Write(text);
        return StagedUpdate.Prepare(ms.ToArray(), "9.9.9", _paths);
    }

    private Dictionary<string, string> Snapshot() =>
        Directory.EnumerateFiles(_install, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(_install, f), File.ReadAllText);

    /// <summary>
    /// Lowercase hex of the UTF-8 bytes, the form the manifest's sha256 fields use and the key the
    /// fake fetcher looks up.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static byte[] Gz(string text)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    /// <summary>
    /// A manifest listing all three files with their hashes. The delta path has to decide on its
    /// own which files it needs to fetch.
    /// </summary>
    private static byte[] ManifestJson() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        version = "9.9.9",
        archivos = NewTree.Select(kv => new { ruta = kv.Key, sha256 = Sha(kv.Value) })
    });

    [Fact]
    public void AplicarActualizacion_FromPreparedZip_InstallEqualsNewTree()
    {
        var staging = PrepareFromZip();
        // Only a.txt and agente/n.txt differ, and b.txt is skipped because its hash already
        // matches.
        Assert.Equal(2, StagedUpdate.Changed(StagedUpdate.ReadManifest(staging), _install).Count);

        Assert.Equal(0, Program.Main(["--aplicar-actualizacion", staging, _install, "9.9.9"]));

        var expected = NewTree.ToDictionary(kv => kv.Key.Replace('/', Path.DirectorySeparatorChar), kv => kv.Value);
        // Files that the manifest does not mention stay in place.
        expected[Path.Combine("agente", "viejo.dll")] = "sigue";
        Assert.Equal(expected.OrderBy(kv => kv.Key), Snapshot().OrderBy(kv => kv.Key));   // sin .old
        Assert.False(StagedUpdate.FailedBefore(_paths, "9.9.9"));
    }

    [Fact]
    public void Apply_FolderWhereChangedFileGoes_RollsBackAndRecordsFailure()
    {
        var staging = PrepareFromZip();
        // A folder sitting where a new file must go makes the apply fail part-way, after other
        // files have already been written.
        Directory.CreateDirectory(Path.Combine(_install, "agente", "n.txt"));   // a.txt se reemplaza antes
        var before = Snapshot();

        Assert.NotEqual(0, StagedUpdate.Apply(staging, _install, "9.9.9"));

        // The rollback restores the install byte for byte, and the failure is recorded only for
        // the version being applied.
        Assert.Equal(before.OrderBy(kv => kv.Key), Snapshot().OrderBy(kv => kv.Key));
        Assert.True(StagedUpdate.FailedBefore(_paths, "9.9.9"));
        Assert.False(StagedUpdate.FailedBefore(_paths, "9.9.8"));
    }

    [Fact]
    public async Task PrepareDelta_FetchesOnlyFilesWhoseHashDiffers()
    {
        var asked = new List<string>();
        var bySha = NewTree.Values.ToDictionary(Sha, Gz);
        // The fetcher records every hash it is asked for and returns the gzip of the matching
        // text.
        var (dir, fetched, bytes) = await StagedUpdate.PrepareDeltaAsync(ManifestJson(), "9.9.9", _paths, _install,
            (sha, _) => { asked.Add(sha); return Task.FromResult(bySha[sha]); }, CancellationToken.None);

        Assert.Equal(2, fetched);
        Assert.Equal(new[] { Sha("a nueva"), Sha("n nueva") }.Order(), asked.Order());
        // The byte count is the total of the compressed downloads.
        Assert.Equal(Gz("a nueva").Length + Gz("n nueva").Length, bytes);
        foreach (var (ruta, text) in NewTree)
            Assert.Equal(text, File.ReadAllText(Path.Combine(dir, ruta)));
        Assert.Equal(3, StagedUpdate.ReadManifest(dir).Count);
    }

    [Fact]
    public async Task PrepareDelta_RefusesFetchedFileWithWrongHash()
    {
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => StagedUpdate.PrepareDeltaAsync(
            ManifestJson(), "9.9.9", _paths, _install, (_, _) => Task.FromResult(Gz("manipulado")), CancellationToken.None));

        Assert.Contains("a.txt", ex.Message);
        // The rejected file is not left in the staging folder under the data path.
        Assert.False(File.Exists(Path.Combine(_paths.Data, "actualizaciones", "9.9.9", "a.txt")));
    }
}
