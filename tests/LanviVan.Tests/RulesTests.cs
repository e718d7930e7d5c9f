/*
 * Unit tests for the rule helpers used to filter signature files, build the hosts block, decode
 * hidden script payloads, inspect command lines, jars and scheduled tasks, skip excluded paths,
 * compare versions, check update signatures and split AMSI buffers. Each test calls one static
 * helper or a freshly built scanner directly, with no shared state beyond the scratch and data
 * folders from TestEnv. Several rows are chosen to sit exactly on a threshold, so each boundary is
 * tested from both sides.
 */
using System.IO.Compression;
using System.Text;
using LanviVan.Core;

namespace LanviVan.Tests;

public class RulesTests
{
    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// Clean returns null and gives the reason in its out argument when it rejects a file.
    /// Otherwise it returns only the valid signature lines, each ending in '\n'.
    /// </summary>
    [Fact]
    public void Clean_KeepsOnlyWellFormedLines_RejectsEmptyBinaryAndUnknown()
    {
        string? why;
        Assert.Null(ExtraSignatures.Clean("rogue.hdb", [], out why)); Assert.Equal("vacío", why);
        Assert.Null(ExtraSignatures.Clean("rogue.hdb", B("a\0b"), out why)); Assert.Equal("no es texto", why);
        Assert.Null(ExtraSignatures.Clean("rogue.hdb", B("# solo\r\n\r\n"), out why)); Assert.Equal("sin firmas", why);
        // A well-formed line is still rejected when the file extension is not a known signature
        // type.
        Assert.Null(ExtraSignatures.Clean("x.exe", B("a:b:c:d\n"), out _));
        var md5 = new string('a', 32);
        // The comment line, the blank line and "xyz:1:B" (not a hex hash) are dropped, and 32- and
        // 64-character hex hashes are both accepted for .hdb. CRLF endings are rewritten as LF,
        // and a trailing LF is added.
        var ok = ExtraSignatures.Clean("rogue.hdb", B($"# c\r\n{md5}:1:A\r\n\r\nxyz:1:B\r\n{new string('b', 64)}:2:C"), out _);
        Assert.Equal($"{md5}:1:A\n{new string('b', 64)}:2:C\n", Encoding.UTF8.GetString(ok!));
    }

    // Se rechaza con más de max(5, líneas/20) inválidas; cada extensión con su forma.
    [Theory]
    [InlineData("rogue.hdb", "0123456789abcdef0123456789ABCDEF:1:X", "0123456789abcdef0123456789abcdeg:1:X", 94, 6, false)]
    [InlineData("malwarehash.hsb", "0123456789abcdef0123456789abcdef01234567:1:X", "0123456789abcdef0123456789abcde:1:X", 95, 5, true)]
    [InlineData("phish.ndb", "N:0:*:6162", "N:0:*", 189, 11, false)]
    [InlineData("foxhole_js.cdb", "a:b:c:d:e:f:g:h:i:j", "a:b:c:d:e:f:g:h:i", 190, 10, true)]
    [InlineData("shelter.ldb", "N;T;0", "N;T", 0, 1, false)]
    [InlineData("sanesecurity.ftm", "0:0:4d5a:N:0:1", "0:0:4d5a:N:0", 1, 1, true)]
    [InlineData("sigwhitelist.ign2", "Sanesecurity.Foxhole", "dos palabras", 100, 5, true)]
    public void Clean_Threshold(string file, string good, string bad, int goods, int bads, bool kept)
    {
        // Lines are joined with '\n' and the last line has no newline. In the first row that gives
        // 100 lines, so the limit is max(5, 100/20) = 5 and 6 bad lines reject the file. The .hsb
        // row has 5 bad lines and is kept. For 200 lines the limit is 10. The .ign2 row has 105
        // lines, 105/20 = 5 in integer division, so 5 bad lines pass. The .ldb row has no good
        // line at all and is rejected even though 1 is under 5.
        var data = B(string.Join('\n', Enumerable.Repeat(good, goods).Concat(Enumerable.Repeat(bad, bads))));
        var r = ExtraSignatures.Clean(file, data, out _);
        Assert.Equal(kept, r is not null);
        // A kept file must contain exactly the good lines, so every bad line is removed rather
        // than passed through.
        if (kept) Assert.Equal(goods, Encoding.UTF8.GetString(r!).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    // IsBlockable: nunca IPs, comodines ni NeverBlock y sus subdominios (sí "notmicrosoft.com").
    [Fact]
    public void Parse_KeepsBlockableHostsOnly()
    {
        // Hosts are lowercased, their trailing dot is removed and any inline "#" comment is cut
        // off. The expected list also drops localhost, the subdomain of a never-block domain, the
        // bare IP, the wildcard entry and the "::" line, and it keeps input order.
        var list = WebShield.Parse("# lista\r\n0.0.0.0 Malo.Example. # nota\r\n\n  otro.example\r\n127.0.0.1 localhost\n" +
            "0.0.0.0 login.microsoft.com\nnotmicrosoft.com\n1.2.3.4\n0.0.0.0 *.x.example\n:: a.b\n");
        Assert.Equal(["malo.example", "otro.example", "notmicrosoft.com"], list);
        Assert.False(WebShield.IsBlockable("google.com"));
    }

    [Theory]
    [InlineData("\n")]
    [InlineData("\r\n")]
    public void Apply_KeepsUserLinesAndEndings_Remove_LeavesThem(string nl)
    {
        var hosts = Path.Combine(TestEnv.Scratch(), "hosts");
        var user = $"127.0.0.1 localhost{nl}10.0.0.5 nas";
        // The user's content ends with the same line ending that the block will use, so the test
        // can check that Apply reuses the file's own ending.
        File.WriteAllText(hosts, user + nl);
        Assert.True(WebShield.Apply(hosts, ["a.example", "b.example"]));
        var text = File.ReadAllText(hosts);
        // The block is separated from the user lines by one empty line, and each host gets both an
        // IPv4 and an IPv6 sink line.
        Assert.Equal($"{user}{nl}{nl}{WebShield.Begin}{nl}0.0.0.0 a.example{nl}:: a.example{nl}0.0.0.0 b.example{nl}:: b.example{nl}{WebShield.End}{nl}", text);

        // The write time is pinned so that the next assertion can prove an unchanged list does not
        // rewrite the file. Apply then returns false.
        File.SetLastWriteTimeUtc(hosts, new DateTime(2020, 1, 1));
        Assert.False(WebShield.Apply(hosts, ["a.example", "b.example"]));
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(hosts));

        // Una entrada añadida por el usuario tras el bloque se queda; el bloque se sustituye entero.
        File.AppendAllText(hosts, "10.0.0.6 impresora" + nl);
        // The overload takes custom sink addresses. The expected text shows the user's appended
        // line moved above the block.
        Assert.True(WebShield.Apply(hosts, ["c.example"], "127.0.0.2", "::1"));
        text = File.ReadAllText(hosts);
        Assert.StartsWith($"{user}{nl}10.0.0.6 impresora{nl}{nl}{WebShield.Begin}{nl}127.0.0.2 c.example{nl}::1 c.example{nl}{WebShield.End}", text);
        Assert.DoesNotContain("a.example", text);

        // Remove deletes the block and the empty separator line, leaving only the user lines.
        WebShield.Remove(hosts);
        Assert.Equal($"{user}{nl}10.0.0.6 impresora{nl}", File.ReadAllText(hosts));
    }

    [Fact]
    public void Payloads_DecodesHexBase64GzipUtf16_ThreeLevels()
    {
        // 27 + 4 × 16 = 91 bytes, which base64-encodes to 124 characters, just above the
        // 120-character minimum.
        var inner = "Write-Host 'carga oculta'; " + string.Concat(Enumerable.Repeat("Start-Sleep 1 ; ", 4)); // 91 bytes
        var b64 = Convert.ToBase64String(B(inner));       // con "=="
        var hex = Convert.ToHexString(B($"$x = '{b64}'"));
        var ms = new MemoryStream();
        using (var z = new GZipStream(ms, CompressionLevel.Fastest)) z.Write(B($"$y = '{hex}'"));
        var gz = Convert.ToBase64String(ms.ToArray());
        Assert.Contains(inner, ScriptDecoder.Payloads($"iex {gz}"));
        Assert.DoesNotContain(inner, ScriptDecoder.Payloads(Convert.ToHexString(B($"$z {gz}"))));  // un cuarto nivel no
        // Without "==" the candidate is 122 characters long and is still decoded.
        Assert.Equal([inner], ScriptDecoder.Payloads(b64.TrimEnd('=')));                             // relleno repuesto
        Assert.Equal([inner], ScriptDecoder.Payloads(Convert.ToBase64String(Encoding.Unicode.GetBytes(inner))));
        // 80 bytes encode to 108 characters, under the minimum.
        Assert.Empty(ScriptDecoder.Payloads(Convert.ToBase64String(B(inner[..80]))));               // < 120 caracteres
        // The bytes i·37 mod 256 decode to non-text data, which is not reported.
        Assert.Empty(ScriptDecoder.Payloads(Convert.ToBase64String([.. Enumerable.Range(0, 120).Select(i => (byte)(i * 37))])));   // binario
        // 25 identical candidates yield 20 results, so repeats are not merged and the output stops
        // at 20.
        Assert.Equal(20, ScriptDecoder.Payloads(string.Join(' ', Enumerable.Repeat(b64, 25))).Count);
    }

    const string Enc = "VwByAGkAdABlAC0ASABvAHMAdAAgAGgAbwBsAGEAIABtAHUAbgBkAG8A"; // "Write-Host hola mundo" en UTF-16LE

    [Theory]
    [InlineData("powershell.exe", "-NoProfile -ep Bypass -File /srv/a.ps1", "/srv/a.ps1", null)]
    [InlineData("/usr/bin/pwsh", @"-w h C:\b.ps1", @"C:\b.ps1", null)]
    [InlineData("/usr/bin/pwsh", "-exec Bypass -windowst Hidden -File /srv/a.ps1", "/srv/a.ps1", null)]
    [InlineData("/usr/bin/pwsh", "/srv/a.ps1 -Nombre x", "/srv/a.ps1", null)]
    [InlineData("powershell", "-f rel.ps1", null, null)]
    [InlineData("powershell.exe", "-nop -e " + Enc, null, "Write-Host hola mundo")]
    [InlineData("PowerShell.EXE", "-ec " + Enc, null, "Write-Host hola mundo")]
    [InlineData("pwsh", "-c Get-Process | Stop-Process", null, "Get-Process | Stop-Process")]
    [InlineData("powershell.exe", "Get-ChildItem C:\\ -Recurse", null, "Get-ChildItem C:\\ -Recurse")]
    [InlineData("powershell.exe", "-c dir", null, null)]
    [InlineData(@"C:\Windows\System32\wscript.exe", @"//B //E:vbs C:\Users\a\x.vbs", @"C:\Users\a\x.vbs", null)]
    [InlineData("cmd.exe", "/c /srv/c.bat uno dos", "/srv/c.bat", "/srv/c.bat uno dos")]
    public void Inspect_FindsScriptAndCommandText(string image, string args, string? file, string? text)
    {
        // The image is also passed as the first argument, as in a real argv.
        var t = ScriptInspector.Inspect(image, [image, .. ScriptInspector.SimpleSplit(args)]);
        Assert.Equal((file, text), (t.File, t.Text));
    }

    /// <summary>
    /// Each zip has a manifest whose Main-Class value may end in "\r", a class entry carrying the
    /// row's NUL-separated strings, and a text entry whose contents leave the score at 0 in the
    /// clean rows. The null row writes a file that is not a zip and expects score 0 with "error".
    /// </summary>
    [Theory]
    [InlineData("app.Main", "", 0, "limpio")]
    [InlineData("app.ConfigGenerator", "", 0, "limpio")]
    [InlineData("app.Main", "org/jnativehook/GlobalScreen\0javax/mail/Transport", 55, "sospechoso")]
    [InlineData("app.Keylogger\r", "org/jnativehook/keyboard/NativeKeyListener\0Lcom/x/AppData;", 70, "malicioso")]
    [InlineData(null, null, 0, "error")]
    public void JarInspect_ScoresRulesOnce(string? main, string? strings, int score, string verdict)
    {
        var jar = Path.Combine(TestEnv.Scratch(), "x.jar");
        if (main is null) File.WriteAllText(jar, "no es un zip");
        else
        {
            using var zip = ZipFile.Open(jar, ZipArchiveMode.Create);
            using (var w = new StreamWriter(zip.CreateEntry("META-INF/MANIFEST.MF").Open()))
                w.Write($"Manifest-Version: 1.0\r\nMain-Class: {main}\n");
            using (var w = new StreamWriter(zip.CreateEntry("a/A.class").Open())) w.Write("\xCA\xFE" + strings);
            using (var w = new StreamWriter(zip.CreateEntry("a/notas.txt").Open())) w.Write("saint.jar schtasks");
        }
        var r = JarInspector.Inspect(jar);
        Assert.Equal((score, verdict), (r.Score, r.Verdict));
        if (main is not null) Assert.Equal(main.Trim(), r.MainClass);
    }

    [Fact]
    public void IsExcluded_DataFolderPathsAndExtensions()
    {
        var dir = TestEnv.Scratch();
        // The blank path and the bare "." extension must not exclude everything. Note ".ISO" in
        // upper case, and the trailing "/" on the folder path.
        var paths = TestEnv.Data(s => { s.ExcludedPaths = [" ", Path.Combine(dir, "Datos") + "/"]; s.ExcludedExtensions = [".ISO", "."]; });
        var f = new FileScanner(new SettingsStore(paths), paths, new QuarantineManager(paths), new HistoryStore(paths), new EventHub());
        // Files under the quarantine folder are excluded without being listed in the settings.
        Assert.True(f.IsExcluded(Path.Combine(paths.Quarantine, "x.bin")));
        Assert.True(f.IsExcluded(Path.Combine(dir, "Datos", "sub", "a.txt")));
        Assert.True(f.IsExcluded(Path.Combine(dir, "disco.iso")));
        Assert.False(f.IsExcluded(Path.Combine(dir, "DatosX", "a.txt")));
        Assert.False(f.IsExcluded(paths.Data + "X/a.txt"));
        Assert.False(f.IsExcluded(Path.Combine(dir, "Makefile")));
        // Only the last extension counts, so ".txt" wins over ".iso".
        Assert.False(f.IsExcluded(Path.Combine(dir, "disco.iso.txt")));
    }

    /// <summary>
    /// Parts are compared as numbers ("10" &gt; "9"), missing parts count as equal to zero, and
    /// text after "-" is ignored in both the candidate and the current version.
    /// </summary>
    [Theory]
    [InlineData("0.4.1-17b151e", "0.4.0", true)]
    [InlineData("1.10", "1.9.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.2.0-b", "1.2.0-a", false)]
    [InlineData("0.9.9", "1.0", false)]
    public void IsNewer(string candidate, string current, bool newer) => Assert.Equal(newer, AppUpdater.IsNewer(candidate, current));

    [Fact]
    public void VerifySignature_WrongSignatureNeverVerifies()
    {
        // An empty string, text that is not base64, and 63 or 65 decoded bytes all fail before any
        // key is used.
        foreach (var bad in new[] { "", "no es base64", Convert.ToBase64String(new byte[63]), Convert.ToBase64String(new byte[65]) })
            Assert.False(AppUpdater.VerifySignature(B("datos"), "1.0.0", bad));
        // 64 bytes falsos (también R = neutro, S = 0). Las claves de relleno (ceros) hacen lanzar a BouncyCastle.
        byte[] one = [1, .. new byte[63]], ff = [.. Enumerable.Repeat((byte)0xFF, 32), .. new byte[32]];
        // Every fake 64-byte signature is tried against both key names, with 8 different data and
        // version pairs.
        foreach (var sig in new[] { new byte[64], one, ff })
            for (var i = 0; i < 8; i++)
                Assert.False(Verifies(() => AppUpdater.VerifySignature(i % 2 == 0 ? AppUpdater.App : "technical-antivirus-firmas", B("d" + i), "1." + i, Convert.ToBase64String(sig))));
    }

    /// <summary>
    /// An ArgumentException from the crypto library counts as "not verified". Any other exception
    /// still fails the test.
    /// </summary>
    static bool Verifies(Func<bool> check) { try { return check(); } catch (ArgumentException) { return false; } }

    /// <summary>
    /// string.Format fills {0} with a trigger element and {1} with the user id. The command is
    /// quoted so that Parse has to strip the quotes.
    /// </summary>
    const string TaskXml = """
        <Task xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers>{0}</Triggers><Principals><Principal><UserId>{1}</UserId></Principal></Principals>
          <Actions><Exec><Command>"C:\PS\powershell.exe"</Command><Arguments>-w hidden -enc QQA=</Arguments></Exec></Actions>
        </Task>
        """;

    [Fact]
    public void TaskParse_ReadsExecUserAndTrigger()
    {
        var t = TaskGuard.Parse(string.Format(TaskXml, "<LogonTrigger/>", "NT AUTHORITY\\SYSTEM"), "T")!;
        Assert.Equal((@"C:\PS\powershell.exe", "-w hidden -enc QQA=", true, true),
            (t.Command, t.Arguments, t.RunsAsSystem, t.AtLogonOrBoot));
        // A user SID and a time trigger give false for both flags.
        t = TaskGuard.Parse(string.Format(TaskXml, "<TimeTrigger/>", "S-1-5-21-1-1000"), "T")!;
        Assert.Equal((false, false), (t.RunsAsSystem, t.AtLogonOrBoot));
        // A task with no Exec action gives null.
        Assert.Null(TaskGuard.Parse("""<Task xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task"><Actions/></Task>""", "T"));
    }

    /// <summary>
    /// Suspicious rows: hidden encoded PowerShell at logon; a hidden script run as SYSTEM; a bypass
    /// script under a user's AppData. Not suspicious: the same script under ProgramData; hidden
    /// encoded PowerShell with neither SYSTEM nor logon; a plain -File script even as SYSTEM at
    /// logon; and the hidden encoded arguments passed to a program that is not PowerShell.
    /// </summary>
    [Theory]
    [InlineData("pwsh", "-w hidden -enc QQA=", false, true, null, true)]
    [InlineData("pwsh", "-WindowStyle Hidden -File x.ps1", true, false, null, true)]
    [InlineData("pwsh", "-ep bypass -f x.ps1", false, false, @"C:\Users\a\AppData\x.ps1", true)]
    [InlineData("pwsh", "-ep bypass -f x.ps1", false, false, @"C:\ProgramData\Microsoft\x.ps1", false)]
    [InlineData("pwsh", "-w hidden -enc QQA=", false, false, null, false)]
    [InlineData("pwsh", "-File C:\\Users\\a\\x.ps1", true, true, @"C:\Users\a\x.ps1", false)]
    [InlineData(@"C:\Tools\updater.exe", "-w hidden -enc QQA=", true, true, null, false)]
    public void TaskLooksSuspicious(string cmd, string args, bool system, bool logon, string? script, bool expected)
        => Assert.Equal(expected, TaskGuard.LooksSuspicious(new("T", cmd, args, system, logon), script));

    [Fact]
    public void AmsiParse_SplitsHeaderAndContent()
    {
        // Each header field is a 2-byte length in bytes followed by UTF-16 text. The content is
        // whatever raw bytes follow the second field.
        static byte[] S(string s) { var b = Encoding.Unicode.GetBytes(s); return [.. BitConverter.GetBytes((ushort)b.Length), .. b]; }
        var (app, name, content) = AmsiBridge.Parse([.. S("powershell.exe_42"), .. S(""), .. B("iex $x")]);
        Assert.Equal(("powershell.exe_42", "", "iex $x"), (app, name, Encoding.UTF8.GetString(content)));
        Assert.Empty(AmsiBridge.Parse([.. S("a"), .. S("b")]).Content);
        // The length prefix declares 10 bytes but only 2 follow.
        Assert.ThrowsAny<ArgumentException>(() => AmsiBridge.Parse([10, 0, 65, 0]));
    }

    // Más de un 60 % de ceros en las posiciones impares (de los primeros 400 bytes) = UTF-16.
    [Theory]
    [InlineData(400, 121, true)]
    [InlineData(400, 120, false)]
    [InlineData(1000, 121, true)]
    [InlineData(3, 1, false)]
    public void LooksUtf16(int length, int zeros, bool expected)
    {
        var d = Enumerable.Repeat((byte)'a', length).ToArray();
        // Odd index i puts a zero at position 2i+1. 400 bytes have 200 odd positions, so 121 zeros
        // exceed 60 % and 120 do not. With 1000 bytes the same 121 zeros still pass, because only
        // the first 400 bytes are read. The 3-byte row is false even though its single odd byte is
        // zero.
        for (var i = 0; i < zeros; i++) d[2 * i + 1] = 0;
        Assert.Equal(expected, AmsiBridge.LooksUtf16(d));
    }
}
