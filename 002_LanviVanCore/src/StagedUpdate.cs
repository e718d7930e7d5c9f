namespace LanviVan.Core;

// Pendiente (issue 8).
public static class StagedUpdate
{
    public sealed record Entry(string Ruta, string Sha256);
    public static string InstallDir => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    public static bool FailedBefore(AppPaths paths, string version) => false;
    public static string Prepare(byte[] package, string version, AppPaths paths) => throw new NotImplementedException();
    public static Task<(string Dir, int Fetched, long BytesFetched)> PrepareDeltaAsync(byte[] manifest, string version, AppPaths paths,
        string installDir, Func<string, CancellationToken, Task<byte[]>> fetch, CancellationToken ct) => throw new NotImplementedException();
    public static List<Entry> ReadManifest(string staging) => [];
    public static List<Entry> Changed(List<Entry> manifest, string installDir) => [];
    public static int Apply(string staging, string installDir, string version) => 1;
}
