namespace LanviVan.Core;

/// <summary>
/// Rutas del agente. TAV_DATA permite cambiar la carpeta de datos.
/// Las carpetas se crean enseguida.
/// </summary>
public sealed class AppPaths
{
    public string Data { get; }
    public string Database => Path.Combine(Data, "historial.db");
    public string Settings => Path.Combine(Data, "ajustes.json");
    public string Quarantine => Path.Combine(Data, "cuarentena");
    public string Signatures => Path.Combine(Data, "firmas");
    public string EngineConfig => Path.Combine(Data, "motor");
    public string Logs => Path.Combine(Data, "logs");
    public string ApiToken => Path.Combine(Data, "api-token");
    public string QuarantineKey => Path.Combine(Data, "cuarentena.key");
    public string Backup => Path.Combine(Data, "respaldo");
    public string Lists => Path.Combine(Data, "listas");

    public AppPaths(string? data = null)
    {
        // An explicit argument takes precedence, then TAV_DATA, then ProgramData\LanviVan on
        // Windows or /var/lib/lanvivan elsewhere.
        Data = data ?? Environment.GetEnvironmentVariable("TAV_DATA")
            ?? (OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanviVan") : "/var/lib/lanvivan");
        // Only the folders are created here; files such as the database, settings and keys are
        // created later by whoever writes them.
        foreach (var d in new[] { Data, Quarantine, Signatures, EngineConfig, Logs, Backup, Lists })
            Directory.CreateDirectory(d);
    }
}
