/*
 * Keeps a versioned backup of document-like files under the monitored roots: each backup pass
 * hashes changed files, stores each distinct content once in a SHA-256 object store and records
 * one SQLite index row per version. RunAsync drives BackupNowAsync on a timer, and a semaphore
 * keeps passes from overlapping. Each pass ends with Prune, which applies retention to the index
 * and then deletes objects that no index row references any more. The restore methods read the
 * index and copy objects back next to the original paths, and RestoreBefore chains many Restore
 * calls after an attack.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>
/// All the versions of the monitored documents, so that what was encrypted or damaged can be recovered.
/// One record per version in the index and the contents by SHA;
/// the retention keeps 30 days of versions and always the last version of each file.
/// </summary>
public sealed class BackupVault
{
    /// <summary>
    /// Files larger than this (100 MiB = 104,857,600 bytes), and empty files, are skipped by
    /// BackupNowAsync.
    /// </summary>
    public const long MaxFileBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Only files whose extension is in this set are backed up; matching ignores case, so ".DOCX"
    /// counts as ".docx".
    /// </summary>
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".docm", ".xls", ".xlsx", ".xlsm", ".ppt", ".pptx", ".pdf", ".odt", ".ods", ".odp", ".rtf",
        ".txt", ".csv", ".md", ".pages", ".numbers", ".key", ".pub", ".vsdx", ".one",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".webp", ".raw", ".cr2", ".nef", ".psd", ".ai", ".svg", ".cdr", ".indd", ".xcf",
        ".dwg", ".dxf", ".skp", ".stl", ".3mf", ".step", ".stp", ".obj", ".f3d", ".blend",
        ".xml", ".json", ".sql", ".mdb", ".accdb", ".qbw"
    };

    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    private readonly SettingsStore _settings;
    private readonly AppPaths _paths;
    private readonly HistoryStore _history;
    private readonly EventHub _events;
    private readonly ILogger<BackupVault> _log;
    /// <summary>
    /// Single permit: BackupNowAsync takes it without waiting, so a second concurrent call returns
    /// 0 instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _run = new(1, 1);
    private readonly string _cs;

    /// <summary>Whether the backup is executing in our process.</summary>
    public bool Running { get; private set; }

    /// <summary>
    /// Content store: each object is named by its SHA-256 and placed in a subfolder named after the
    /// hash's first two characters (see ObjectPath).
    /// </summary>
    private string Objects => Path.Combine(_paths.Backup, "objetos");

    /// <summary>
    /// When empty, Roots falls back to ScanTargets.TrapFolders().
    /// </summary>
    public List<string> Folders { get; set; } = [];

    public BackupVault(SettingsStore settings, AppPaths paths, HistoryStore history, EventHub events,
        ILogger<BackupVault> log)
    {
        _settings = settings;
        _paths = paths;
        _history = history;
        _events = events;
        _log = log;
        // The object folder must exist before UsedBytes, Prune or the first copy enumerate it.
        Directory.CreateDirectory(Objects);
        try
        {
            // Failing to restrict access is logged and does not stop construction.
            FileSecurity.RestrictDirectoryToSystem(paths.Backup);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "No se pudo proteger la carpeta de respaldo");
        }

        // Pooling lets the many short-lived connections opened by each method reuse underlying
        // handles.
        _cs = new SqliteConnectionStringBuilder { DataSource = Path.Combine(paths.Backup, "indice.db"), Pooling = true }
            .ToString();
        using var c = Open();
        // Schema creation is idempotent; path uses NOCASE so lookups match the case-insensitive
        // dictionaries used in C#.
        Exec(c, """
                PRAGMA journal_mode=WAL;
                CREATE TABLE IF NOT EXISTS versions(
                  id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL COLLATE NOCASE, time TEXT NOT NULL,
                  mtime TEXT NOT NULL, size INTEGER NOT NULL, sha256 TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS ix_ver_path ON versions(path, time);
                CREATE INDEX IF NOT EXISTS ix_ver_sha ON versions(sha256);
                """);
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        return c;
    }

    /// <summary>
    /// Null parameter values are sent as DBNull so SQLite stores NULL.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql, params (string, object?)[] p)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in p)
            cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only roots that exist right now are returned, with duplicates differing only by case
    /// removed.
    /// </summary>
    public IEnumerable<string> Roots() =>
        (Folders.Count > 0 ? Folders : ScanTargets.TrapFolders()).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);

    public async Task RunAsync(CancellationToken ct)
    {
        // The do/while checks once immediately, then every 5 minutes, but a pass only runs when
        // the configured interval has elapsed.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        do
        {
            if (_settings.Current.BackupEnabled)
                try
                {
                    // A missing or unparseable timestamp becomes MinValue, so the first check
                    // always starts a backup.
                    var last = DateTimeOffset.TryParse(_history.Get("backup.last"), out var d) ? d : DateTimeOffset.MinValue;
                    // The interval has a 15-minute floor: a setting of 5 is treated as 15.
                    if (DateTimeOffset.Now - last >= TimeSpan.FromMinutes(Math.Max(15,
                            _settings.Current.BackupIntervalMinutes)))
                        await BackupNowAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation ends the loop quietly; any other failure is logged and the loop
                    // keeps ticking.
                    return;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Respaldo");
                }
        } while (await timer.WaitForNextTickAsync(ct));
    }

    public async Task<int> BackupNowAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this a try-lock: it returns false at once if a pass is already
        // running.
        if (!await _run.WaitAsync(0, ct))
            return 0;
        Running = true;
        var copied = 0;
        var skippedQuota = 0;
        try
        {
            // If there was a ransomware attack within the last hour,
            // do not snapshot: the content on disk at that moment is suspect.
            if (DateTimeOffset.TryParse(_history.Get("ransomware.lastAttack"), out var attack) &&
                DateTimeOffset.Now - attack < TimeSpan.FromHours(1))
                return 0;

            // Quota and usage are computed once per pass; used is then increased locally as
            // objects are written.
            var latest = LatestByPath();
            var quota = QuotaBytes();
            var used = UsedBytes();
            using var c = Open();
            foreach (var file in Enumerate())
            {
                ct.ThrowIfCancellationRequested();
                FileInfo fi;
                try
                {
                    fi = new FileInfo(file);
                    // Files that vanish or cannot be read for metadata are skipped rather than
                    // failing the whole pass.
                    if (!fi.Exists || fi.Length == 0 || fi.Length > MaxFileBytes)
                        continue;
                }
                catch
                {
                    continue;
                }

                var mtime = fi.LastWriteTimeUtc.ToString("O");
                // Unchanged files are detected cheaply by comparing the stored round-trip mtime
                // string and size, without hashing.
                if (latest.TryGetValue(file, out var prev) && prev.Mtime == mtime && prev.Size == fi.Length) continue;

                string sha;
                try
                {
                    sha = await FileScanner.Sha256Async(file, ct);
                }
                catch
                {
                    continue;
                }

                // For a path with no prior version, prev is default and its Sha is null, so this
                // never matches and a new row is inserted.
                if (prev.Sha == sha)
                {
                    // metadata changed without changing content: we update the date, we do not duplicate
                    Exec(c, "UPDATE versions SET mtime=$m WHERE id=$id", ("$m", mtime), ("$id", prev.Id));
                    continue;
                }

                // If the object already exists (same content elsewhere or earlier), no copy is
                // made and no quota is charged; only an index row is added.
                var obj = ObjectPath(sha);
                if (!File.Exists(obj))
                {
                    // Files that would exceed the quota are counted and reported after the loop
                    // instead of aborting the pass.
                    if (used + fi.Length > quota)
                    {
                        skippedQuota++;
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(obj)!);
                    // Copying to a temporary name and renaming only after verification means an
                    // object file under its final name is complete and matches its hash.
                    var tmp = obj + ".tmp";
                    try
                    {
                        await using (var src = QuarantineManager.OpenShared(file))
                        await using (var dst = File.Create(tmp))
                            await src.CopyToAsync(dst, ct);
                        // A mismatch means the file changed during the copy; it is skipped and
                        // will be retried on a later pass.
                        if (await HashFileAsync(tmp, ct) != sha)
                        {
                            File.Delete(tmp);
                            continue;
                        }

                        File.Move(tmp, obj, true);
                    }
                    catch (OperationCanceledException)
                    {
                        try { File.Delete(tmp); } catch { }
                        // The temporary file is removed and cancellation is rethrown so the
                        // caller's token handling applies.
                        throw;
                    }
                    catch
                    {
                        try { File.Delete(tmp); } catch { /* ignored */ }
                        continue;
                    }

                    used += fi.Length;
                    // Throttles disk load in proportion to size: 5 ms plus 1 ms per 20,000 bytes,
                    // at most 2 s; a 1 MiB file waits 5 + 52 = 57 ms, and a 40 MiB file hits the
                    // 2000 ms cap.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(2000, 5 + fi.Length / 20000)), ct);
                }

                // time records when the version was taken and drives retention and RestoreBefore;
                // mtime is the file's own write time used for change detection.
                Exec(c, "INSERT INTO versions(path, time, mtime, size, sha256) VALUES($p, $t, $m, $s, $h)",
                    ("$p", file), ("$t", DateTimeOffset.Now.ToString("O")), ("$m", mtime), ("$s", fi.Length), ("$h", sha));
                copied++;
            }

            // Prune runs even when nothing was copied, so retention still advances on quiet
            // passes.
            Prune();
            _history.Set("backup.last", DateTimeOffset.Now.ToString("O"));
            if (copied > 0) _history.Log("respaldo", $"Respaldo: {copied} archivo(s) nuevos o modificados");
            if (skippedQuota > 0)
            {
                _history.Log("respaldo", $"Respaldo lleno: {skippedQuota} archivo(s) no se respaldaron");
                _events.Publish(new AgentEvent("backup-full",
                    "El respaldo llegó a su límite de espacio; aumenta el límite en Respaldo", null));
            }

            // Published every pass with the current Status; the message is empty when nothing new
            // was copied.
            _events.Publish(new AgentEvent("backup", copied > 0 ? $"Respaldo listo: {copied} archivo(s)" : "", Status()));
            return copied;
        }
        finally
        {
            // Reset in finally so a failed or cancelled pass still releases the lock and clears
            // the flag.
            Running = false;
            _run.Release();
        }
    }

    private IEnumerable<string> Enumerate()
    {
        foreach (var f in ScanJobManager.Enumerate(Roots()))
        {
            if (!Extensions.Contains(Path.GetExtension(f))) continue;
            var n = Path.GetFileName(f);
            // Names starting with "~$" and the names in RansomwareGuard.TrapNames are excluded.
            if (n.StartsWith("~$") || RansomwareGuard.TrapNames.Contains(n)) continue; // honeypots on the system must never be backed up
            yield return f;
        }
    }

    /// <summary>
    /// Snapshot of a path's newest index row, used to detect unchanged files and to update mtime in
    /// place.
    /// </summary>
    private readonly record struct Latest(long Id, string Mtime, long Size, string Sha);

    private Dictionary<string, Latest> LatestByPath()
    {
        var d = new Dictionary<string, Latest>(StringComparer.OrdinalIgnoreCase);
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The highest id per path is taken as its newest version, since ids only increase with
        // each insert.
        cmd.CommandText = "SELECT id, path, mtime, size, sha256 FROM versions WHERE id IN (SELECT MAX(id) FROM versions GROUP BY path)";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            d[r.GetString(1)] = new Latest(r.GetInt64(0), r.GetString(2), r.GetInt64(3), r.GetString(4));
        return d;
    }

    /// <summary>Delete old versions and objects no longer referenced.</summary>
    private void Prune()
    {
        using var c = Open();
        // Rows older than 30 days are removed, except the newest row of each path, so every file
        // ever backed up keeps at least one version.
        Exec(c, "DELETE FROM versions WHERE time < $t AND id NOT IN (SELECT MAX(id) FROM versions GROUP BY path)",
            ("$t", DateTimeOffset.Now.Subtract(Retention).ToString("O")));
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT DISTINCT sha256 FROM versions";
            using var r = cmd.ExecuteReader();
            while (r.Read()) used.Add(r.GetString(0));
        }

        // Any file in the store whose name is not a referenced hash is deleted, including leftover
        // ".tmp" files.
        foreach (var f in Directory.EnumerateFiles(Objects, "*", SearchOption.AllDirectories))
            if (!used.Contains(Path.GetFileName(f)))
                try { File.Delete(f); } catch { /* ignored */ }
    }

    /// <summary>
    /// For example, a hash starting "ab" maps to objetos/ab/&lt;full hash&gt;.
    /// </summary>
    private string ObjectPath(string sha) => Path.Combine(Objects, sha[..2], sha);

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var s = File.OpenRead(path);
        var h = await System.Security.Cryptography.SHA256.HashDataAsync(s, ct);
        // Lowercase hex, compared as an exact string with the hash from FileScanner.Sha256Async,
        // so the two must agree on format.
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    public long UsedBytes()
    {
        try
        {
            // Sums every file in the store; any enumeration error reports 0 rather than throwing.
            return Directory.EnumerateFiles(Objects, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }
        catch
        {
            return 0;
        }
    }

    public long QuotaBytes()
    {
        // We cap at ~20% of the free disk space plus what is already used, so as not to fill up the disk.
        long free;
        try
        {
            // If the drive cannot be queried, free space is treated as unlimited and only the
            // configured cap applies.
            free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_paths.Backup))!).AvailableFreeSpace;
        }
        catch
        {
            free = long.MaxValue;
        }

        // BackupMaxGb below 1 is raised to 1 GiB. Example: a 10 GiB cap with 2 GiB used and 40 GiB
        // free gives min(10 GiB, 2 + 8 GiB) = 10 GiB.
        return Math.Min((long)Math.Max(1, _settings.Current.BackupMaxGb) << 30, UsedBytes() + free / 5);
    }

    public object Status()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(DISTINCT path), COUNT(*) FROM versions";
        using var r = cmd.ExecuteReader();
        // The aggregate query always yields one row, so Read is not checked; on an empty index
        // both counts are 0.
        r.Read();
        return new
        {
            enabled = _settings.Current.BackupEnabled,
            running = Running,
            files = r.GetInt64(0),
            versions = r.GetInt64(1),
            usedBytes = UsedBytes(),
            quotaBytes = QuotaBytes(),
            last = _history.Get("backup.last"),
            roots = Roots().ToList(),
            lastAttack = _history.Get("ransomware.lastAttack")
        };
    }

    /// <summary>
    /// Returns one entry per path, most recently backed up first, with the size of its newest
    /// version, its version count and whether the file exists now.
    /// </summary>
    public List<BackupFile> Files(string? query, int limit)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
                          SELECT path, MAX(time), (SELECT size FROM versions v2 WHERE v2.path = v.path ORDER BY id DESC LIMIT 1), COUNT(*)
                          FROM versions v WHERE ($q IS NULL OR path LIKE $q) GROUP BY path ORDER BY MAX(time) DESC LIMIT $l
                          """;
        // A blank query becomes NULL so the filter matches every path; otherwise it is a substring
        // match such as "%invoice%".
        cmd.Parameters.AddWithValue("$q", string.IsNullOrWhiteSpace(query) ? DBNull.Value : "%" + query.Trim() + "%");
        // The limit is forced into 1..1000, so 0 or negative values return one row.
        cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 1000));
        using var r = cmd.ExecuteReader();
        var list = new List<BackupFile>();
        while (r.Read())
            list.Add(new BackupFile(r.GetString(0), DateTimeOffset.Parse(r.GetString(1)), r.GetInt64(2), r.GetInt32(3),
                File.Exists(r.GetString(0))));
        return list;
    }

    public List<BackupVersion> Versions(string path)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Newest version first, in id order.
        cmd.CommandText = "SELECT id, path, time, size, sha256 FROM versions WHERE path = $p ORDER BY id DESC";
        cmd.Parameters.AddWithValue("$p", path);
        using var r = cmd.ExecuteReader();
        var list = new List<BackupVersion>();
        while (r.Read())
            list.Add(new BackupVersion(r.GetInt64(0), r.GetString(1), DateTimeOffset.Parse(r.GetString(2)), r.GetInt64(3),
                r.GetString(4)));
        return list;
    }

    /// <summary>
    /// Restore to a new file alongside the original — never overwrite the current one (it could contain
    /// evidence or very recent changes the user still needs).
    /// </summary>
    public string Restore(long versionId)
    {
        BackupVersion v;
        using (var c = Open())
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT id, path, time, size, sha256 FROM versions WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", versionId);
            using var r = cmd.ExecuteReader();
            // An unknown id throws, and RestoreBefore relies on catching this per file.
            if (!r.Read()) throw new FileNotFoundException("No existe esa versión");
            v = new BackupVersion(r.GetInt64(0), r.GetString(1), DateTimeOffset.Parse(r.GetString(2)), r.GetInt64(3),
                r.GetString(4));
        }

        var src = ObjectPath(v.Sha256);
        // The object may have been pruned or deleted even though its index row remains.
        if (!File.Exists(src)) throw new FileNotFoundException("La copia ya no está en el respaldo");
        var path = v.Path;
        if (File.Exists(path))
        {
            var dir = Path.GetDirectoryName(path)!;
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            // Example: if report.docx exists, the copy goes to "report (recuperado).docx", then
            // "report (recuperado 2).docx", and so on.
            path = Path.Combine(dir, name + " (recuperado)" + ext);
            var n = 2;
            while (File.Exists(path)) path = Path.Combine(dir, $"{name} (recuperado {n++}){ext}");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Copy without overwrite; the loop above already chose a free name, so the existing
        // file is left untouched.
        File.Copy(src, path);
        _history.Log("respaldo", $"Recuperado {v.Path} (versión del {v.Time:dd-MM-yyyy HH:mm}) → {path}");
        return path;
    }

    /// <summary>
    /// After a ransomware incident: the last version prior to it of each file changed after the attack. Returns how many were restored.
    /// Only files that are missing or were modified after the attack are restored.
    /// </summary>
    public int RestoreBefore(DateTimeOffset attack)
    {
        var ids = new List<long>();
        using (var c = Open())
        {
            using var cmd = c.CreateCommand();
            // Picks, per path, the newest version whose recorded time is before the attack,
            // comparing the stored round-trip strings as text.
            cmd.CommandText = "SELECT MAX(id), path FROM versions WHERE time < $t GROUP BY path";
            cmd.Parameters.AddWithValue("$t", attack.ToString("O"));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var p = r.GetString(1);
                var id = r.GetInt64(0);
                var fi = new FileInfo(p);
                // we only touch those that no longer exist or were modified after the attack
                if (!fi.Exists || fi.LastWriteTime > attack.LocalDateTime)
                    ids.Add(id);
            }
        }

        var done = 0;
        // Each restore runs separately, and failures are logged and excluded from the count
        // instead of stopping the rest.
        foreach (var id in ids)
            try
            {
                Restore(id);
                done++;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "No se pudo recuperar la versión {Id}", id);
            }

        _history.Log("respaldo", $"Recuperación tras el ataque: {done} archivo(s)");
        return done;
    }
}
