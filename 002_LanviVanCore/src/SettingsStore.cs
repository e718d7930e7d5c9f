using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviVan.Core;

/// <summary>Ajustes del antivirus, persistidos en JSON.</summary>
public sealed class AvSettings
{
    /// <summary>Protección en tiempo real.</summary>
    public bool RealtimeEnabled { get; set; } = true;

    /// <summary>Cuarentena automática al detectar.</summary>
    public bool AutoQuarantine { get; set; } = true;

    /// <summary>Vigilar las unidades extraíbles.</summary>
    public bool WatchRemovableDrives { get; set; } = true;

    /// <summary>Escanear las unidades extraíbles al conectarse.</summary>
    public bool ScanRemovableOnInsert { get; set; } = true;

    /// <summary>Vigilancia de procesos recién creados.</summary>
    public bool ProcessProtection { get; set; } = true;

    /// <summary>Contramedidas de ransomware.</summary>
    public bool RansomwareProtection { get; set; } = true;

    /// <summary>Firmas adicionales.</summary>
    public bool ExtraSignatures { get; set; } = true;

    /// <summary>Protección web.</summary>
    public bool WebProtection { get; set; } = true;

    /// <summary>Dominios que la protección web no debe bloquear.</summary>
    public List<string> WebAllowedDomains { get; set; } = new();

    /// <summary>Copia de seguridad de las carpetas protegidas.</summary>
    public bool BackupEnabled { get; set; } = true;

    /// <summary>Cada cuántos minutos se hace la copia.</summary>
    public int BackupIntervalMinutes { get; set; } = 60;

    /// <summary>Tope de la copia, en GB.</summary>
    public int BackupMaxGb { get; set; } = 10;

    /// <summary>Autoactualización de la aplicación.</summary>
    public bool AutoUpdateApp { get; set; } = true;

    /// <summary>Análisis de scripts vía AMSI.</summary>
    public bool AmsiProtection { get; set; } = true;

    /// <summary>Canal de actualización.</summary>
    public string UpdateChannel { get; set; } = "";

    /// <summary>Carpetas extra que el tiempo real escucha (además de las predeterminadas de cada usuario).</summary>
    public List<string> ProtectedPaths { get; set; } = new();

    /// <summary>Rutas (carpetas o archivos) que el escaneo ignora.</summary>
    public List<string> ExcludedPaths { get; set; } = new();

    /// <summary>Extensiones que el escaneo ignora (sin punto).</summary>
    public List<string> ExcludedExtensions { get; set; } = new();

    /// <summary>SHA-256 marcados como seguros.</summary>
    public List<string> AllowedHashes { get; set; } = new();

    /// <summary>Tamaño máximo de archivo a analizar, en MB.</summary>
    public int MaxFileSizeMb { get; set; } = 400;

    /// <summary>Intervalo de actualización automática de firmas, en minutos (0 = desactivado).</summary>
    public int UpdateIntervalMinutes { get; set; } = 60;

    /// <summary>Análisis rápido programado a una hora fija.</summary>
    public bool ScheduledQuickScan { get; set; } = true;

    /// <summary>Hora del análisis programado, HH:mm.</summary>
    public string ScheduledQuickScanTime { get; set; } = "13:00";

    /// <summary>Hilos de escaneo en paralelo del motor.</summary>
    public int ScanParallelism { get; set; } = 4;

    /// <summary>Motor managed propio; por defecto activado en Windows.</summary>
    public bool ManagedEngine { get; set; } = OperatingSystem.IsWindows();

    /// <summary>Host del clamd.</summary>
    public string ClamdHost { get; set; } = "127.0.0.1";

    /// <summary>Puerto del clamd.</summary>
    public int ClamdPort { get; set; } = 3310;

    /// <summary>Puerto de la API local.</summary>
    public int ApiPort { get; set; } = 47321;
}

/// <summary>Carga y guarda los ajustes; avisa a los suscriptores cuando se guardan.</summary>
public sealed class SettingsStore
{
    private readonly AppPaths _paths;
    private readonly object _lock = new();
    /// <summary>
    /// This is loaded lazily on first access and then cached; after that, only Save replaces it.
    /// </summary>
    private AvSettings? _current;

    /// <summary>
    /// The JSON uses camelCase names and enums stored as strings, and the same options are needed
    /// both to read and to write the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public SettingsStore(AppPaths paths)
    {
        _paths = paths;
    }

    public event Action<AvSettings>? Changed;

    public AvSettings Current
    {
        get
        {
            lock (_lock)
            {
                if (_current != null) return _current;
                // A missing file, or one containing the JSON literal null, gives the defaults.
                // Invalid JSON throws out of Current, and the value stays null, so the next access
                // retries.
                _current = File.Exists(_paths.Settings)
                    ? JsonSerializer.Deserialize<AvSettings>(File.ReadAllText(_paths.Settings), Json) ?? new AvSettings()
                    : new AvSettings();
                return _current;
            }
        }
    }

    public void Save(AvSettings settings)
    {
        lock (_lock)
        {
            var tmp = _paths.Settings + ".tmp";
            // Writing to a temporary file and then moving it over the real one means the settings
            // file is always either the old version or the new one, never half-written.
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
            File.Move(tmp, _paths.Settings, overwrite: true);
            _current = settings;
        }
        // Subscribers are notified outside the lock, so a handler that reads Current or calls Save
        // does not deadlock.
        Changed?.Invoke(settings);
    }

    public void Update(Action<AvSettings> change)
    {
        // Changes are made on a deep copy made through JSON, so the cached instance other threads
        // are reading is never modified in place. Two concurrent Updates can still overwrite each
        // other's change.
        var s = JsonSerializer.Deserialize<AvSettings>(JsonSerializer.Serialize(Current, Json), Json)!;
        change(s);
        Save(s);
    }
}
