/*
 * Persists scan runs, detections, event log entries and key/value settings in one SQLite database
 * file. The constructor turns on WAL journaling and creates the four tables and a time index. Each
 * public method opens its own pooled connection, runs one parameterized statement and disposes the
 * connection, so no connection is shared between calls. A scan has two steps: StartScan inserts a
 * 'running' row and returns its id, and FinishScan later uses that id to record the counts and
 * final status. Timestamps are stored as round-trip "O" strings and enums as their names, and the
 * read methods parse them back.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace LanviVan.Core;

/// <summary>Historial de escaneos/detecciones y cuarentena en SQLite.</summary>
public sealed class HistoryStore
{
    /// <summary>
    /// Built once in the constructor; every Open creates a new connection from it, and Pooling=true
    /// lets those connections reuse physical handles.
    /// </summary>
    private readonly string _cs;

    public HistoryStore(AppPaths paths)
    {
        _cs = new SqliteConnectionStringBuilder
        {
            DataSource = paths.Database,
            Pooling = true
        }.ToString();
        // Every CREATE uses IF NOT EXISTS, so opening an existing database keeps its data, and WAL
        // mode stays recorded in the database file once set.
        using var c = Open();
        Exec(c, """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS scans(
              id INTEGER PRIMARY KEY AUTOINCREMENT, kind TEXT NOT NULL, started TEXT NOT NULL,
              finished TEXT, files INTEGER NOT NULL DEFAULT 0, threats INTEGER NOT NULL DEFAULT 0,
              errors INTEGER NOT NULL DEFAULT 0, status TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS detections(
              id INTEGER PRIMARY KEY AUTOINCREMENT, time TEXT NOT NULL, path TEXT NOT NULL,
              signature TEXT NOT NULL, sha256 TEXT NOT NULL, action TEXT NOT NULL,
              source TEXT NOT NULL, quarantine_id TEXT);
            CREATE TABLE IF NOT EXISTS events(
              id INTEGER PRIMARY KEY AUTOINCREMENT, time TEXT NOT NULL, type TEXT NOT NULL, message TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS kv(key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_det_time ON detections(time);
            """);
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it, as every method here does
    /// with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        return c;
    }

    /// <summary>
    /// Parameters are name/value tuples, and a null value is sent as DBNull so SQL NULL is stored,
    /// for example quarantine_id when nothing was quarantined.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql, params (string, object?)[] p)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in p) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public long StartScan(ScanSource kind)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The INSERT and the SELECT run on the same connection, which matters because
        // last_insert_rowid is per connection; ExecuteScalar yields the new id as an Int64, hence
        // the cast.
        cmd.CommandText = "INSERT INTO scans(kind, started, status) VALUES($k, $s, 'running'); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$k", kind.ToString());
        cmd.Parameters.AddWithValue("$s", DateTimeOffset.Now.ToString("O"));
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// If the id matches no row the UPDATE changes nothing and raises no error; status is free text
    /// chosen by the caller.
    /// </summary>
    public void FinishScan(long id, long files, long threats, long errors, string status)
    {
        using var c = Open();
        Exec(c, "UPDATE scans SET finished=$f, files=$n, threats=$t, errors=$e, status=$st WHERE id=$id",
            ("$f", DateTimeOffset.Now.ToString("O")), ("$n", files), ("$t", threats), ("$e", errors), ("$st", status), ("$id", id));
    }

    public void AddDetection(DateTimeOffset time, string path, string signature, string sha256, string action,
                             ScanSource source, string? quarantineId = null)
    {
        using var c = Open();
        Exec(c, "INSERT INTO detections(time,path,signature,sha256,action,source,quarantine_id) VALUES($t,$p,$s,$h,$a,$src,$q)",
            ("$t", time.ToString("O")), ("$p", path), ("$s", signature), ("$h", sha256), ("$a", action),
            ("$src", source.ToString()), ("$q", quarantineId));
    }

    /// <summary>
    /// Updates every row carrying this quarantine id; rows whose quarantine_id is NULL never match,
    /// because NULL = value is not true in SQL.
    /// </summary>
    public void SetDetectionAction(string quarantineId, string action)
    {
        using var c = Open();
        Exec(c, "UPDATE detections SET action=$a WHERE quarantine_id=$q", ("$a", action), ("$q", quarantineId));
    }

    public void Log(string type, string message)
    {
        using var c = Open();
        Exec(c, "INSERT INTO events(time,type,message) VALUES($t,$ty,$m)",
            ("$t", DateTimeOffset.Now.ToString("O")), ("$ty", type), ("$m", message));
    }

    public void Set(string key, string value)
    {
        using var c = Open();
        // Upsert: a new key is inserted, while an existing key keeps its row and gets the new
        // value; $v is bound once and used in both clauses.
        Exec(c, "INSERT INTO kv(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v", ("$k", key), ("$v", value));
    }

    public string? Get(string key)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM kv WHERE key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        // A missing key makes ExecuteScalar return null, so the result is null rather than an
        // exception.
        return cmd.ExecuteScalar() as string;
    }

    public List<Detection> Detections(int limit = 200)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Newest first by id, not by the time column, so detections added with an older time still
        // appear in insertion order.
        cmd.CommandText = "SELECT id,time,path,signature,sha256,action,source,quarantine_id FROM detections ORDER BY id DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<Detection>();
        while (r.Read())
            list.Add(new Detection(r.GetInt64(0), DateTimeOffset.Parse(r.GetString(1)), r.GetString(2), r.GetString(3),
                r.GetString(4), r.GetString(5), Enum.Parse<ScanSource>(r.GetString(6)),
                r.IsDBNull(7) ? null : r.GetString(7)));
        return list;
    }

    /// <summary>Detecciones con Id mayor a <paramref name="id"/>, en orden ascendente.</summary>
    public List<Detection> DetectionsAfter(long id, int limit)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Ascending order lets a caller page forward: id 0 with limit 50 returns the first 50
        // rows, and passing the 50th row's id returns the next 50.
        cmd.CommandText = "SELECT id,time,path,signature,sha256,action,source,quarantine_id FROM detections WHERE id > $id ORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<Detection>();
        while (r.Read())
            list.Add(new Detection(r.GetInt64(0), DateTimeOffset.Parse(r.GetString(1)), r.GetString(2), r.GetString(3),
                r.GetString(4), r.GetString(5), Enum.Parse<ScanSource>(r.GetString(6)),
                r.IsDBNull(7) ? null : r.GetString(7)));
        return list;
    }

    public List<ScanJobRecord> Scans(int limit = 100)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id,kind,started,finished,files,threats,errors,status FROM scans ORDER BY id DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<ScanJobRecord>();
        while (r.Read())
            list.Add(new ScanJobRecord(r.GetInt64(0), Enum.Parse<ScanSource>(r.GetString(1)),
                DateTimeOffset.Parse(r.GetString(2)), r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)),
                r.GetInt64(4), r.GetInt64(5), r.GetInt64(6), r.GetString(7)));
        return list;
    }

    public long ThreatCount()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Counts every detection row whatever its action; there is no uniqueness constraint, so
        // repeated detections of one file each count.
        cmd.CommandText = "SELECT COUNT(*) FROM detections";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Eventos recientes de un tipo concreto (p.ej. para el estado de una actualización).</summary>
    public List<(string Time, string Message)> EventsOfType(string type, int limit)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Ordered by id descending, so the newest events of that type come first.
        cmd.CommandText = "SELECT time,message FROM events WHERE type=$t ORDER BY id DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$t", type);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string)>();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    public List<object> Events(int limit = 200)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT time,type,message FROM events ORDER BY id DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<object>();
        while (r.Read())
            list.Add(new { time = r.GetString(0), type = r.GetString(1), message = r.GetString(2) });
        return list;
    }
}
