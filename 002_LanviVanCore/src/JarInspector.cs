/*
 * Scores a JAR file for keylogger-like capabilities by static inspection. Inspect opens the
 * archive, takes Main-Class from the manifest and gathers printable ASCII strings from the .class
 * entries through ExtractStrings. It then adds points for each rule that has any needle in those
 * strings, plus 30 if the main class name matches a suspicious pattern. The total maps to
 * malicioso (60 or more), sospechoso (30 to 59) or limpio; any exception yields score 0 and
 * verdict "error". Caps on the entry count, entry size and distinct strings bound the work on
 * large archives.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviVan.Core;

/// <summary>Veredicto + puntuación (≥60 malicioso, 30-59 sospechoso).</summary>
public sealed record JarInspection(int Score, string Verdict, string? MainClass, IReadOnlyList<string> Signals)
{
    /// <summary>
    /// Uses the same 60 threshold as the verdict in Inspect; an "error" result has score 0 and so
    /// is never malicious.
    /// </summary>
    public bool IsMalicious => Score >= 60;
}

/// <summary>
/// Análisis estático de JARs Java orientado a familias tipo keylogger.
/// Lee el manifiesto, extrae las cadenas de las clases y puntúa
/// las capacidades encontradas (captura, exfiltración, persistencia...).
/// </summary>
public static class JarInspector
{
    // regla → (cadenas que deben aparecer, puntos)
    private static readonly (string rule, string[] needles, int points)[] Rules =
    {
        ("hook_teclado",        new[] { "jnativehook", "globalscreen", "addnativekeylistener", "nativekeylistener" }, 30),
        ("captura_pantalla",    new[] { "java/awt/robot", "createscreencapture", "getdefaulttoolkit" }, 20),
        ("webcam",              new[] { "webcam.getdefault", "sarxos/webcam", "openimajgrabber" }, 20),
        ("exfiltracion_correo", new[] { "javax/mail", "commons/mail", "smtp.gmail", "setauthentication" }, 25),
        ("persistencia",        new[] { "currentversion\\run", "reg add", "schtasks", "startup" }, 20),
        ("datos_locales",       new[] { "\\logs\\", "\\screenshot\\", "\\cam\\", "appdata" }, 10),
        ("familia_conocida",    new[] { "(s)aint", "saint/keylogger", "saint.jar" }, 40),
        ("cifrado",             new[] { "javax/crypto", "aesmanaged", "cipher.getinstance" }, 10),
        ("ventana_oculta",      new[] { "setvisible(false)", "setundecorated" }, 8),
    };

    /// <summary>
    /// 8 MiB; an entry whose declared uncompressed Length exceeds this is skipped whole, not
    /// truncated.
    /// </summary>
    private const int MaxBytesPerEntry = 8 * 1024 * 1024;
    /// <summary>
    /// Counted over all entries, not only .class files, so only the first 4000 entries of an
    /// archive are examined.
    /// </summary>
    private const int MaxEntries = 4000;
    /// <summary>
    /// The set can reach MaxStrings + 1, because the check runs after each Add.
    /// </summary>
    private const int MaxStrings = 400_000;

    public static JarInspection Inspect(string path)
    {
        var signals = new List<string>();
        string? mainClass = null;
        var score = 0;
        try
        {
            using var zip = ZipFile.OpenRead(path);

            var mf = zip.GetEntry("META-INF/MANIFEST.MF");
            if (mf is not null)
            {
                // Latin1 maps every byte to a character, so reading the manifest cannot fail on
                // invalid bytes.
                using var r = new StreamReader(mf.Open(), Encoding.Latin1);
                // Splitting on '\n' leaves '\r' on CRLF lines, which Trim removes from the value;
                // only the first Main-Class line is used.
                foreach (var line in r.ReadToEnd().Split('\n'))
                    if (line.StartsWith("Main-Class:", StringComparison.OrdinalIgnoreCase))
                    { mainClass = line["Main-Class:".Length..].Trim(); break; }
            }

            // Cadenas de los .class (jnativehook guarda rutas como com/github/kwhat/...).
            var strings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var entries = 0;
            foreach (var e in zip.Entries)
            {
                if (++entries > MaxEntries) break;
                if (!e.FullName.EndsWith(".class", StringComparison.OrdinalIgnoreCase)
                    || e.Length > MaxBytesPerEntry) continue;
                using var s = e.Open();
                foreach (var str in ExtractStrings(s))
                {
                    // The set ignores case, so "GlobalScreen" and "globalscreen" are stored once.
                    strings.Add(str);
                    if (strings.Count > MaxStrings) break;
                }
                if (strings.Count > MaxStrings) break;
            }
            // Needles contain no '\n', so joining with it keeps a match from spanning two separate
            // strings.
            var all = string.Join('\n', strings);

            foreach (var (rule, needles, pts) in Rules)
            {
                // A rule adds its points once however many of its needles match: jnativehook plus
                // javax/mail gives 30 + 25 = 55 (sospechoso), and adding schtasks makes 75
                // (malicioso).
                if (needles.Any(k => all.Contains(k, StringComparison.OrdinalIgnoreCase)))
                {
                    signals.Add($"{rule}(+{pts})");
                    score += pts;
                }
            }
            // Main-Class cuyo nombre huele a RAT ("rat" solo como palabra: RatClient, app.rat, no Generator)
            if (mainClass is not null && Regex.IsMatch(mainClass, @"keylog|(?-i:(?<![a-z])(rat|Rat|RAT)(?![a-z]))|stealer|spy|backdoor|hook", RegexOptions.IgnoreCase))
            {
                // In the pattern, (?-i:...) turns case-insensitivity off for the rat group, so
                // only rat, Rat or RAT without an adjacent lowercase letter counts, while keylog,
                // spy and the others match in any case.
                signals.Add("main_class_sospechosa(+30)");
                score += 30;
            }
        }
        catch (Exception)
        {
            // Any failure, such as a missing file, a non-zip file or a corrupt entry, discards the
            // partial score and signals.
            return new JarInspection(0, "error", null, Array.Empty<string>());
        }

        // For example 55 gives sospechoso and 20 gives limpio.
        var verdict = score >= 60 ? "malicioso" : score >= 30 ? "sospechoso" : "limpio";
        return new JarInspection(score, verdict, mainClass, signals);
    }

    /// <summary>Cadenas ASCII imprimibles de ≥4 caracteres (como `strings`).</summary>
    private static IEnumerable<string> ExtractStrings(Stream stream)
    {
        // The whole entry is buffered in memory; the caller's MaxBytesPerEntry check on the
        // declared length bounds its size.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var data = ms.ToArray();
        var sb = new StringBuilder();
        foreach (var b in data)
        {
            if (b >= 0x20 && b <= 0x7E)
            {
                sb.Append((char)b);
                continue;
            }
            // A non-printable byte ends the current run, and runs shorter than 4 are dropped: the
            // bytes "ab", 0x00, "javax" yield only "javax".
            if (sb.Length >= 4) yield return sb.ToString();
            sb.Clear();
        }
        // Emits a qualifying run that reaches the end of the data without a terminating byte.
        if (sb.Length >= 4) yield return sb.ToString();
    }
}
