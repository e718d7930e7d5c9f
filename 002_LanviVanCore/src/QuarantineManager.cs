/*
 * Keeps suspect files in a quarantine folder as encrypted copies. QuarantineAsync writes a random
 * IV and then the AES-encrypted contents to a .tavq blob, saves a .json record with the same id
 * beside it, and deletes the original. List reads every .json record back, newest first, and Get
 * and RestoreAsync find items through it. RestoreAsync takes the IV from the blob's first 16
 * bytes, decrypts to the original or a chosen path, then calls Delete to remove both files. One
 * 32-byte key file, created on first use, serves every item.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LanviVan.Core;

/// <summary>
/// Cuarentena aislada: el archivo se mueve cifrado con AES-256 (IV aleatorio por archivo)
/// y nunca se ejecuta.
/// </summary>
public sealed class QuarantineManager
{
    private readonly AppPaths _paths;
    private readonly byte[] _key;

    public QuarantineManager(AppPaths paths)
    {
        _paths = paths;
        if (!File.Exists(paths.QuarantineKey))
        {
            // The key is made only when no key file exists, so later runs reuse it and can still
            // decrypt older blobs.
            File.WriteAllBytes(paths.QuarantineKey, RandomNumberGenerator.GetBytes(32));
            FileSecurity.RestrictToSystem(paths.QuarantineKey);
        }
        _key = File.ReadAllBytes(paths.QuarantineKey);
    }

    public async Task<QuarantineItem> QuarantineAsync(string path, string signature, string sha256, CancellationToken ct = default)
    {
        // A UTC timestamp to the second plus 8 hex characters from 4 random bytes, so two files
        // quarantined in the same second still get different ids.
        var id = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
        var blob = Path.Combine(_paths.Quarantine, id + ".tavq");
        // The size is taken from the original before encryption, which is the size the record
        // reports.
        var size = new FileInfo(path).Length;

        // Leaving this block disposes the CryptoStream, which writes the final padded block before
        // the record is saved.
        using (var aes = Aes.Create())
        {
            aes.Key = _key;
            aes.GenerateIV();                       // un IV por archivo: nunca se repite
            await using var output = File.Create(blob);
            // The IV is stored unencrypted as the blob's first 16 bytes, which RestoreAsync reads
            // back before decrypting.
            await output.WriteAsync(aes.IV, ct);
            await using var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
            await using var input = OpenShared(path);
            await input.CopyToAsync(crypto, ct);
        }

        var item = new QuarantineItem(id, path, signature, sha256, size, DateTimeOffset.Now);
        await File.WriteAllTextAsync(Path.Combine(_paths.Quarantine, id + ".json"),
            JsonSerializer.Serialize(item), ct);

        // On Windows, a delete that fails schedules removal at reboot; elsewhere the exception
        // propagates after the blob and record already exist.
        try { File.Delete(path); }
        catch (Exception) when (OperatingSystem.IsWindows()) { FileSecurity.DeleteOnReboot(path); }
        return item;
    }

    public IReadOnlyList<QuarantineItem> List() =>
        Directory.EnumerateFiles(_paths.Quarantine, "*.json")
            .Select(f =>
            {
                // A record that cannot be read or parsed becomes null and is dropped by OfType.
                try { return JsonSerializer.Deserialize<QuarantineItem>(File.ReadAllText(f)); }
                catch { return null; }
            })
            .OfType<QuarantineItem>()
            .OrderByDescending(i => i.Time)
            .ToList();

    public QuarantineItem? Get(string id) => List().FirstOrDefault(i => i.Id == id);

    public async Task<string> RestoreAsync(string id, string? targetPath = null, CancellationToken ct = default)
    {
        var item = Get(id) ?? throw new FileNotFoundException("Elemento de cuarentena no encontrado", id);
        var target = targetPath ?? item.OriginalPath;
        // For example, if app.exe already exists at the target, the file is restored as "app
        // (restaurado).exe" in the same folder.
        if (File.Exists(target))
            target = Path.Combine(Path.GetDirectoryName(target)!,
                Path.GetFileNameWithoutExtension(target) + " (restaurado)" + Path.GetExtension(target));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        var blob = Path.Combine(_paths.Quarantine, id + ".tavq");
        // Opened with delete sharing, so Delete below can remove the blob while it is still open.
        await using var input = OpenShared(blob);
        var iv = new byte[16];
        await input.ReadExactlyAsync(iv, ct);
        using var aes = Aes.Create();
        aes.Key = _key;
        aes.IV = iv;
        await using var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
        await using var output = File.Create(target);
        await crypto.CopyToAsync(output, ct);

        Delete(id);
        return target;
    }

    public void Delete(string id)
    {
        // Rejecting separators and ".." keeps the combined path inside the quarantine folder.
        if (id.Contains('/') || id.Contains('\\') || id.Contains("..")) throw new ArgumentException("id inválido");
        File.Delete(Path.Combine(_paths.Quarantine, id + ".tavq"));
        File.Delete(Path.Combine(_paths.Quarantine, id + ".json"));
    }

    /// <summary>
    /// Read access with ReadWrite and Delete sharing lets the file be opened even while another
    /// process has it open for writing.
    /// </summary>
    internal static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
}
