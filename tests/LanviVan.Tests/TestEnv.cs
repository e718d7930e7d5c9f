using System.Diagnostics;
using LanviVan.Core;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanviVan.Tests;

/// <summary>Entorno de las pruebas: clamd de Debian con la firma de prueba, carpetas temporales.</summary>
public static class TestEnv
{
    public static readonly int ClamdPort = int.Parse(Environment.GetEnvironmentVariable("CLAMD_PORT") ?? "3319");
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    public const string EicarSignature = "TAV.Prueba.Eicar.UNOFFICIAL";

    private static readonly Lazy<string> Clamd = new(StartClamd);

    /// <summary>Arranca (una vez por ejecución) clamd con stubs/clamd.sh; se termina por su pid al salir.</summary>
    public static string EnsureClamd() => Clamd.Value;

    private static string StartClamd()
    {
        var data = Directory.CreateTempSubdirectory("lanvivan-clamd-").FullName;
        var psi = new ProcessStartInfo("bash", [Path.Combine(AppContext.BaseDirectory, "stubs", "clamd.sh")]);
        psi.Environment["TAV_DATA"] = data;
        psi.Environment["CLAMD_PORT"] = ClamdPort.ToString();
        using (var p = Process.Start(psi)!)
        {
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("clamd no arrancó");
        }
        var pid = int.Parse(File.ReadAllText(Path.Combine(data, "clamd.pid")).Trim());
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Process.GetProcessById(pid).Kill(); } catch { } };
        return data;
    }

    /// <summary>Carpeta de trabajo fuera de /tmp (la vigila el tiempo real) y de los perfiles de usuario.</summary>
    public static string Scratch() =>
        Directory.CreateDirectory(Path.Combine(ScratchRoot.Value, Guid.NewGuid().ToString("N"))).FullName;

    // Junto a las pruebas, salvo que la copia esté en /tmp o en un perfil: entonces en /var/tmp, borrada al salir.
    private static readonly Lazy<string> ScratchRoot = new(() =>
    {
        var root = Path.Combine(AppContext.BaseDirectory, "scratch");
        if (!new[] { "/tmp/", "/root/", "/home/" }.Any(root.StartsWith)) return root;
        root = Directory.CreateDirectory(Path.Combine("/var/tmp", "lanvivan-pruebas-" + Guid.NewGuid().ToString("N"))).FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch { } };
        return root;
    });

    /// <summary>
    /// Un TAV_DATA nuevo con ajustes que apuntan al clamd de prueba y dejan apagado lo que tocaría
    /// el equipo (hosts, carpetas de usuario, /tmp, procesos, análisis programado); cada prueba enciende lo suyo.
    /// </summary>
    public static AppPaths Data(Action<AvSettings>? change = null)
    {
        var paths = new AppPaths(Directory.CreateTempSubdirectory("lanvivan-data-").FullName);
        var s = new AvSettings
        {
            ClamdPort = ClamdPort, ManagedEngine = false, RealtimeEnabled = false, WebProtection = false, RansomwareProtection = false,
            ProcessProtection = false, BackupEnabled = false, ScheduledQuickScan = false, AutoUpdateApp = false,
            UpdateIntervalMinutes = 0, WatchRemovableDrives = false,
        };
        change?.Invoke(s);
        new SettingsStore(paths).Save(s);
        return paths;
    }

    public static async Task<bool> WaitUntil(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(100))
            if (done()) return true;
        return done();
    }
}

/// <summary>El agente tal como lo une Program, sobre un TAV_DATA temporal y un hosts temporal.</summary>
public sealed class AgentFactory : WebApplicationFactory<Program>
{
    public AppPaths Paths { get; }
    public string HostsPath { get; }

    public AgentFactory(Action<AvSettings>? change = null, Action<IServiceCollection>? configure = null)
    {
        TestEnv.EnsureClamd();
        Paths = TestEnv.Data(change);
        HostsPath = Path.Combine(Paths.Data, "hosts");
        File.WriteAllText(HostsPath, "127.0.0.1 localhost\n");
        _configure = configure;
        Environment.SetEnvironmentVariable("TAV_DATA", Paths.Data);
    }

    private readonly Action<IServiceCollection>? _configure;

    public string Token => File.ReadAllText(Paths.ApiToken).Trim();

    public HttpClient Api()
    {
        var c = CreateClient();
        c.DefaultRequestHeaders.Add("X-TAV-Token", Token);
        return c;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.ConfigureServices(s =>
    {
        s.AddSingleton(sp =>
        {
            var w = ActivatorUtilities.CreateInstance<WebShield>(sp);
            w.HostsPath = HostsPath;
            return w;
        });
        _configure?.Invoke(s);
    });
}
