using System.Runtime.InteropServices;

namespace LanviVan.Core;

/// <summary>
/// Anatomía de un intérprete al arrancar: qué script fue a ejecutar y con qué argumentos.
///
/// Lo que añade sobre leer el argv del proceso es el texto LITERAL del -Command/-EncodedCommand,
/// ya decodificado, para poder analizarlo como un script más.
/// </summary>
public static class ScriptInspector
{
    static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "pwsh.exe", "powershell_ise.exe", "wscript.exe", "cscript.exe", "mshta.exe", "cmd.exe",
    };

    static readonly string[] ScriptExtensions = { ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".bat", ".cmd" };

    /// <summary>
    /// Information class 60 returns a UNICODE_STRING followed by its buffer; class 0 is used for
    /// the parent PID.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string line, out int count);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);

    public static bool IsScriptHost(string imagePath) => Hosts.Contains(HostName(imagePath));

    public static string FileName(string path)
    {
        int i = path.LastIndexOfAny(new[] { '\\', '/' }) + 1;
        return path[i..].Trim('"');
    }

    private static string HostName(string path) =>
        Path.HasExtension(FileName(path)) ? FileName(path) : FileName(path) + ".exe";

    /// <summary>Script que arranca el intérprete y el texto literal del -Command, si lo hay.</summary>
    public static Target Inspect(string imagePath, IReadOnlyList<string> argv)
    {
        // HostName adds ".exe" to a path with no extension, so "powershell" and "powershell.exe"
        // are the same host.
        string host = HostName(imagePath).ToLowerInvariant();
        var args = argv.Skip(1).ToList();
        string? file = null, text = null;

        if (host is "powershell.exe" or "pwsh.exe" or "powershell_ise.exe")
        {
            for (int i = 0; i < args.Count; i++)
            {
                var a = args[i];
                // The first bare argument ends option parsing: a script path becomes the file, and
                // anything else is taken with the rest as inline command text. Outside Windows an
                // absolute path starting with '/' is a bare argument, not a switch.
                if (!a.StartsWith('-') && (!a.StartsWith('/') || IsAbsolute(a)))
                {
                    if (LooksLikeScript(a)) file = a;
                    else text = string.Join(' ', args.Skip(i));
                    break;
                }
                string name = a.TrimStart('-', '/').ToLowerInvariant();
                // With minimum length 1, "-f" and "-fi" match "file". "-e" and "-ec" are also
                // accepted for EncodedCommand, which sits before Command so that "-e" goes to the
                // encoded branch.
                if (Matches(name, "file", 1) && i + 1 < args.Count) { file = args[i + 1]; break; }
                // "ec" is listed explicitly because it is not a prefix of "encodedcommand".
                if (Matches(name, "encodedcommand", 1) || name is "ec" or "enc" or "e")
                {
                    if (i + 1 < args.Count) text = DecodeBase64Utf16(args[i + 1]);
                    break;
                }
                if (Matches(name, "command", 1) && i + 1 < args.Count)
                {
                    // Everything after -Command is joined with spaces, so the original quoting
                    // between arguments is lost.
                    text = string.Join(' ', args.Skip(i + 1));
                    break;
                }
                // Skipping the value keeps, for example, "Bypass" after -ep from being read as the
                // script.
                if (TakesValue(name)) i++;
            }
        }
        else if (host is "wscript.exe" or "cscript.exe" or "mshta.exe")
        {
            // Arguments starting with "/" or "//" are host switches; the first argument ending in
            // a script extension is taken as the script.
            file = args.FirstOrDefault(a => !a.StartsWith("//") && !a.StartsWith('/') && LooksLikeScript(a));
        }
        else if (host == "cmd.exe")
        {
            int i = args.FindIndex(a => a.Equals("/c", StringComparison.OrdinalIgnoreCase) || a.Equals("/k", StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
            {
                file = args.Skip(i + 1).FirstOrDefault(LooksLikeScript);
                // For cmd, the text is everything after /c or /k, even when a script file was also
                // found.
                text = string.Join(' ', args.Skip(i + 1));
            }
        }

        if (file != null && !IsAbsolute(file)) file = null;   // ruta relativa: no se sabe respecto de qué cwd
        // Command text under 16 characters is discarded as too short to analyse.
        if (text is { Length: < 16 }) text = null;
        return new Target(file, text);
    }

    /// <summary>Ruta que no depende del directorio de trabajo.</summary>
    public static bool IsAbsolute(string p) =>
        (p.Length > 2 && char.IsAsciiLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/'))
        || (!OperatingSystem.IsWindows() && p.StartsWith('/'));

    private static bool LooksLikeScript(string a) => ScriptExtensions.Any(e => a.Trim('"').EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// PowerShell acepta abreviaturas de sus parámetros (-ec, -w h...).
    /// </summary>
    private static bool Matches(string given, string full, int minLength) =>
        given.Length >= minLength && full.StartsWith(given, StringComparison.Ordinal);

    /// <summary>Parámetros de PowerShell que consumen el valor siguiente, para no tratarlo como el script (también abreviados: -exec, -windowst…).</summary>
    private static bool TakesValue(string name) => name is "ep" or "if" or "of" or "wd"
        || Matches(name, "executionpolicy", 2) || Matches(name, "windowstyle", 1) || Matches(name, "inputformat", 3)
        || Matches(name, "outputformat", 1) || Matches(name, "version", 1) || Matches(name, "psconsolefile", 2)
        || Matches(name, "configurationname", 3) || Matches(name, "workingdirectory", 2);

    /// <summary>-EncodedCommand se codifica en UTF-16LE.</summary>
    public static string? DecodeBase64Utf16(string b64)
    {
        try { return System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(b64.Trim().Trim('"'))); }
        catch { return null; }
    }

    /// <summary>Argv real del proceso.</summary>
    public static string[]? CommandLine(int pid)
    {
        // Outside Windows, argv is read from /proc/<pid>/cmdline, which separates arguments with
        // NULs.
        if (!OperatingSystem.IsWindows()) return ReadProcCmdline(pid);
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // The first call passes no buffer and is used only to learn the required length; its
            // return status is ignored. Lengths over 1 MiB are refused.
            NtQueryInformationProcess(h, /*ProcessCommandLineInformation*/60, IntPtr.Zero, 0, out int len);
            if (len <= 0 || len > 1 << 20) return null;
            var buf = Marshal.AllocHGlobal(len);
            try
            {
                if (NtQueryInformationProcess(h, 60, buf, len, out _) != 0) return null;
                // The length in UNICODE_STRING is in bytes and is read as unsigned; the buffer
                // pointer follows, aligned to pointer size.
                int byteLen = (ushort)Marshal.ReadInt16(buf);   // UNICODE_STRING.Length en bytes
                string line = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, IntPtr.Size), byteLen / 2) ?? "";
                return Split(line);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally { CloseHandle(h); }
    }

    /// <summary>Parte una línea de comandos como Windows (comillas, backslashes pares).</summary>
    public static string[] Split(string line)
    {
        // Non-Windows systems use the simpler splitter, which only handles double quotes and never
        // treats backslashes as escapes.
        if (!OperatingSystem.IsWindows()) return SimpleSplit(line);
        var ptr = CommandLineToArgvW(line, out int n);
        if (ptr == IntPtr.Zero) return Array.Empty<string>();
        try
        {
            var result = new string[n];
            // CommandLineToArgvW returns an array of n string pointers that is freed with
            // LocalFree.
            for (int i = 0; i < n; i++) result[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptr, i * IntPtr.Size)) ?? "";
            return result;
        }
        finally { LocalFree(ptr); }
    }

    public static string[] SimpleSplit(string line)
    {
        var list = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool quoted = false;
        foreach (char c in line)
        {
            if (c == '"') quoted = !quoted;
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (sb.Length > 0) { list.Add(sb.ToString()); sb.Clear(); }
            }
            else sb.Append(c);
        }
        if (sb.Length > 0) list.Add(sb.ToString());
        return list.ToArray();
    }

    private static string[]? ReadProcCmdline(int pid)
    {
        try { return File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries); }
        catch { return null; }
    }

    /// <summary>PID del padre; null fuera de Windows o si el proceso no se puede consultar.</summary>
    public static int? ParentPid(int pid)
    {
        if (!OperatingSystem.IsWindows()) return null;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // PROCESS_BASIC_INFORMATION is six pointer-sized fields; the sixth holds the parent
            // PID.
            int size = IntPtr.Size * 6;
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                if (NtQueryInformationProcess(h, 0 /*ProcessBasicInformation*/, buf, size, out _) != 0) return null;
                return (int)Marshal.ReadIntPtr(buf, IntPtr.Size * 5).ToInt64();
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Programa instalado bajo Program Files o Program Files (x86). Los intérpretes de
    /// scripts nunca cuentan como tales.
    /// </summary>
    public static bool IsInstalledProgram(string? path)
    {
        if (path == null) return false;
        // Interpreters are excluded first, so powershell installed under Program Files never
        // counts as an installed program.
        if (IsScriptHost(path)) return false;   // un intérprete en Program Files nunca vale por ruta
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            if (string.IsNullOrEmpty(root)) continue;
            // A trailing backslash is added so that "C:\Program FilesX" does not match "C:\Program
            // Files".
            if (path.StartsWith(root.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public sealed record Target(string? File, string? Text);
}
