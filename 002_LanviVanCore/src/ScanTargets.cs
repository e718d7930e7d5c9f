using System.Linq;

namespace LanviVan.Core;

/// <summary>
/// Qué carpetas se analizan. Misma filosofía que los AV de escritorio: rápido = lo
/// habitual y durante poco tiempo; completo = todo el disco.
///
/// - Real time / carpetas de ataque: las de usuario donde cae casi todo el malware y los
///   ataques de ransomware (documentos, escritorio, descargas, inicio automático), en todos
///   los perfiles.
/// - Rápido: eso mismo con más cobertura — por ejemplo el Temp del sistema y el arranque de
///   todos los usuarios, zonas donde algo dropeado intenta colarse pero sin recorrer todo el
///   disco.
/// - Completo: el disco entero.
/// </summary>
public static class ScanTargets
{
    /// <summary>
    /// Los perfiles de usuario de verdad: hijos de Users menos las plantillas que Windows
    /// crea para que las copien los nuevos (Public, Default, Default User, All Users); en
    /// Linux los de /home y /root.
    /// </summary>
    private static IEnumerable<string> UserProfiles()
    {
        // Windows reads profiles from the Users folder on the system drive; any other OS reads
        // /home plus /root, which sits outside /home.
        if (OperatingSystem.IsWindows())
        {
            // GetPathRoot returns something like "C:\" from the system directory; the literal is
            // used only when that comes back null.
            var usersRoot = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users");
            if (!Directory.Exists(usersRoot)) yield break;
            foreach (var profile in Directory.EnumerateDirectories(usersRoot))
            {
                var name = Path.GetFileName(profile);
                // These names are skipped exactly and case-sensitively, so a folder named "public"
                // in lower case is still yielded as a profile.
                if (name is "Public" or "Default" or "Default User" or "All Users") continue;
                yield return profile;
            }
        }
        else
        {
            if (Directory.Exists("/home"))
                foreach (var profile in Directory.EnumerateDirectories("/home")) yield return profile;
            // /root is yielded without checking that it exists; callers filter with
            // Directory.Exists.
            yield return "/root";
        }
    }

    /// <summary>Carpetas trampa: Desktop, Documents y Pictures de cada perfil que existan.</summary>
    public static List<string> TrapFolders() =>
        UserProfiles()
            .SelectMany(u => new[] { "Desktop", "Documents", "Pictures" }.Select(s => Path.Combine(u, s)))
            .Where(Directory.Exists)
            .Distinct()
            .ToList();

    /// <summary>
    /// Carpetas del tiempo real: para todo perfil, Downloads/Desktop/Documents y sus
    /// nombres en español + el inicio automático común; en Linux /tmp.
    /// </summary>
    public static List<string> DefaultRealtime()
    {
        // Both the English and the Spanish folder names are added for every profile, since either
        // may exist; the final filter keeps only real ones.
        var list = new List<string>();
        foreach (var u in UserProfiles())
        {
            foreach (var f in new[] { "Downloads", "Desktop", "Documents", "Descargas", "Escritorio", "Documentos" })
                list.Add(Path.Combine(u, f));
        }
        if (OperatingSystem.IsWindows())
            list.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", "Startup"));
        else
            list.Add("/tmp");
        // Distinct runs before the existence check, so each path is tested only once; the
        // comparison is case-sensitive, so "Desktop" and "desktop" both survive.
        return list.Distinct().Where(Directory.Exists).ToList();
    }

    /// <summary>
    /// Análisis rápido: el tiempo real + Temp (perfil y del Windows en Windows; /var/tmp) y
    /// el inicio automático de TODOS los perfiles de usuario.
    /// </summary>
    public static List<string> Quick()
    {
        // Starts from the real-time list, so a quick scan always covers at least what real time
        // watches.
        var list = DefaultRealtime();
        foreach (var u in UserProfiles())
        {
            // Temp del perfil + inicio automático de CADA usuario.
            if (OperatingSystem.IsWindows())
            {
                // Per-user Temp and the per-user Startup folder are only added on Windows; on
                // Linux the profile loop adds nothing.
                list.Add(Path.Combine(u, "AppData", "Local", "Temp"));
                list.Add(Path.Combine(u, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup"));
            }
        }
        // Temp del SISTEMA; el de cada perfil ya se cubre arriba.
        if (OperatingSystem.IsWindows())
            list.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
        else
            list.Add("/var/tmp");
        // Paths repeated from the real-time list are removed here, and missing folders are
        // dropped.
        return list.Distinct().Where(Directory.Exists).ToList();
    }

    /// <summary>
    /// On Windows only fixed drives that are ready count, so removable, network and optical drives
    /// are never part of a full scan. Elsewhere the whole tree starts at "/", and IsPseudoFs is
    /// what prunes /proc, /sys, /dev and /run.
    /// </summary>
    public static List<string> Full()
    {
        if (!OperatingSystem.IsWindows()) return new() { "/" };
        return DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
            .Select(d => d.RootDirectory.FullName).ToList();
    }

    /// <summary>Sistemas de ficheros virtuales de Linux (/proc, /sys, /dev, /run) que no se analizan.</summary>
    public static bool IsPseudoFs(string path) =>
        !OperatingSystem.IsWindows()
        && new[] { "/proc", "/sys", "/dev", "/run" }.Any(p => path == p || path.StartsWith(p + "/"));
}
