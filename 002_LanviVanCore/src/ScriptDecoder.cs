using System.Text;
using System.Text.RegularExpressions;

namespace LanviVan.Core;

/// <summary>
/// Decodifica los literales largos en hex o base64 de un script (también gzippeados) para
/// que el texto oculto dentro pueda analizarse igual que el script que lo lleva.
/// </summary>
public static class ScriptDecoder
{
    public static readonly HashSet<string> ScriptExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".bat", ".cmd", ".txt",
    };

    /// <summary>Tope de payloads por fichero.</summary>
    private const int MaxPayloads = 20;
    /// <summary>
    /// 8 &lt;&lt; 20 is 8 MiB, the cap on decompressed gzip output per payload.
    /// </summary>
    private const int MaxBytes = 8 << 20;
    const int MinLength = 120;

    /// <summary>
    /// Hex and base64 literals need at least 120 characters, which keeps short identifiers and
    /// ordinary words from matching.
    /// </summary>
    private static readonly Regex Hex = new(@"[0-9a-fA-F]{" + MinLength + @",}", RegexOptions.Compiled);
    private static readonly Regex Base64 = new(@"[A-Za-z0-9+/]{" + MinLength + @",}={0,2}", RegexOptions.Compiled);

    public static bool IsScript(string path) => ScriptExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Literales base64/hex de un texto, decodificados: los UTF-16/UTF-8 evidentes, también
    /// tras descomprimir gzip; con más pasadas dentro del resultado (hasta tres niveles).
    /// Acotado en número y tamaño.
    /// </summary>
    public static List<string> Payloads(string text)
    {
        var found = new List<string>();
        Collect(text, 0, found);
        return found;
    }

    private static void Collect(string text, int depth, List<string> found)
    {
        // Decoded text is searched again up to three levels deep, e.g. base64 inside gzip inside
        // hex.
        if (depth >= 3) return;
        var hexAt = new HashSet<int>();
        foreach (Match m in Hex.Matches(text))
        {
            if (found.Count >= MaxPayloads) return;
            if (m.Length % 2 == 0)
            {
                // Every hex run also matches the base64 alphabet, so its start index is recorded
                // to keep base64 from decoding the same literal again.
                hexAt.Add(m.Index);
                try { Add(Convert.FromHexString(m.Value), depth, found); } catch { }
            }
        }
        foreach (Match m in Base64.Matches(text))
        {
            if (found.Count >= MaxPayloads) return;
            if (hexAt.Contains(m.Index)) continue;
            var s = m.Value;
            // Missing padding is restored: a length of 122 gives 122 % 4 = 2, so two '=' are
            // appended. A remainder of 1 can never be valid base64.
            int pad = s.Length % 4;
            if (pad == 1) continue;
            if (pad > 0) s += new string('=', 4 - pad);
            try { Add(Convert.FromBase64String(s), depth, found); } catch { }
        }
    }

    private static void Add(byte[] data, int depth, List<string> found)
    {
        // Results shorter than 16 bytes are dropped as noise.
        if (data.Length < 16) return;
        // 0x1F 0x8B is the gzip magic number.
        if (data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B)
        {
            using var gz = new System.IO.Compression.GZipStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
            using var ms = new MemoryStream();
            var buf = new byte[81920];
            int n;
            while ((n = gz.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                // Decompression stops as soon as the output passes MaxBytes, and the payload is
                // dropped entirely rather than truncated.
                if (ms.Length > MaxBytes) return;
            }
            data = ms.ToArray();
        }
        if (!LooksLikeText(data, out bool unicode)) return;
        var text = unicode ? Encoding.Unicode.GetString(data) : Encoding.UTF8.GetString(data);
        found.Add(text);
        Collect(text, depth + 1, found);
    }

    /// <summary>UTF-16 (bytes nulos alternos) o texto legible en UTF-8.</summary>
    private static bool LooksLikeText(byte[] d, out bool unicode)
    {
        int n = Math.Min(d.Length, 400);
        int zeros = 0, printable = 0;
        for (int i = 0; i < n; i++)
        {
            // Only zeros at odd positions are counted, matching ASCII text stored as UTF-16LE.
            if (i % 2 == 1 && d[i] == 0) zeros++;
            var b = d[i];
            // Bytes 194 and above are counted as printable because they start or continue UTF-8
            // multibyte characters.
            if (b is 9 or 10 or 13 || (b >= 32 && b < 127) || b >= 194) printable++;
        }
        // With n = 400, more than 160 zeros among the 200 odd positions means UTF-16.
        unicode = zeros > n / 2 * 0.8;
        return unicode || printable > n * 0.9;
    }

    /// <summary>Texto de un script para analizar; null si es muy grande o no se puede leer.</summary>
    public static string? ReadSmallText(string path, long maxBytes = 4 << 20)
    {
        try
        {
            var fi = new FileInfo(path);
            if (fi.Length > maxBytes) return null;
            // The file is opened through QuarantineManager.OpenShared instead of File.OpenRead.
            using var fs = QuarantineManager.OpenShared(path);
            using var reader = new StreamReader(fs);
            return reader.ReadToEnd();
        }
        catch { return null; }
    }
}
