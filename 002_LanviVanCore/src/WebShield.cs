namespace LanviVan.Core;

using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// Protección del acceso web: mantiene en el archivo hosts una lista negra de dominios peligrosos; así
/// cualquier programa —el navegador, apps de mensajería o correo— no puede abrirlos. Cada minuto revisa
/// el ajuste: lo aplica (descargando las listas como mucho cada 12 horas) o retira el bloque.
/// </summary>
public sealed class WebShield
{
    /// <summary>
    /// Strip and HasBlock find the block by these exact texts. Changing either one would leave
    /// blocks written earlier in place.
    /// </summary>
    public const string Begin = "# >>> Technical Antivirus: sitios peligrosos bloqueados (se actualiza solo; no editar)";
    public const string End = "# <<< Technical Antivirus";

    private static readonly (string Name, string[] Urls)[] Sources =
    [
        // Dominios maliciosos (malware, scam, extensiones caza-webs, robapasswords…), el conjunto más amplio
        // mantenido con URLhaus y larga historia estable: GitLab primero, mirror en Cloudflare como respaldo.
        ("malware", ["https://malware-filter.gitlab.io/malware-filter/urlhaus-filter-hosts.txt",
                     "https://malware-filter.pages.dev/urlhaus-filter-hosts.txt"]),
        // Phishing (suplantaciones de bancos, correos, Office365): sitios falsos que piden usuario y clave.
        ("phishing", ["https://malware-filter.gitlab.io/malware-filter/phishing-filter-hosts.txt",
                      "https://malware-filter.pages.dev/phishing-filter-hosts.txt"]),
    ];

    // Nunca se bloquean dominios comunes: cortarían servicios legítimos (también a escondidas del usuario).
    private static readonly string[] NeverBlock =
    [
        // Ecosistema Microsoft/Windows: Defender y Actualizaciones confían en estos dominios, dependen
        // de ellos para firmas, parches y reputación. Bloquearlos rompía ambas cosas silenciosamente.
        "microsoft.com", "microsoftonline.com", "windows.com", "windows.net", "windowsupdate.com",
        "live.com", "office.com", "office.net", "outlook.com", "sharepoint.com", "onedrive.com",
        "bing.com", "msn.com", "azure.com", "azureedge.net", "msftconnecttest.com", "skype.com", "xbox.com",
        "google.com", "googleapis.com", "gstatic.com", "youtube.com", "gmail.com",
        "apple.com", "icloud.com", "whatsapp.com", "whatsapp.net", "facebook.com", "instagram.com",
        "cloudflare.com", "github.com", "githubusercontent.com", "gitlab.com", "gitlab.io", "pages.dev",
        "amazon.com", "amazonaws.com", "antivirus-vendor.example", "clamav.net", "rollernet.us", "localhost",
    ];

    public string HostsPath { get; set; }
    public int Blocked { get; private set; }
    public bool Active { get; private set; }

    // Refresco; las fuentes son pequeñas, pero pese a ello no se descarga más de dos veces al día.
    private static readonly TimeSpan Every = TimeSpan.FromHours(12);

    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();

    private readonly SettingsStore _settings;
    private readonly AppPaths _paths;
    private readonly HistoryStore _history;
    private readonly EventHub _events;
    private readonly BlockPageServer _page;
    private readonly ILogger<WebShield> _log;

    // Avisos recientes para no inundar ni duplicar (dominio → cuándo se avisó).
    private readonly Dictionary<string, DateTimeOffset> _lastNotice =
        new(StringComparer.OrdinalIgnoreCase);

    // La página de aviso arranca/se detiene según el ajuste.
    private bool _pageStarted;

    public WebShield(SettingsStore settings, AppPaths paths, HistoryStore history, EventHub events,
        BlockPageServer page, ILogger<WebShield> log)
    {
        _settings = settings; _paths = paths; _history = history; _events = events; _page = page; _log = log;
        HostsPath = DefaultHostsPath();
    }

    public static string DefaultHostsPath() => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts")
        : "/etc/hosts";

    public async Task RunAsync(CancellationToken ct)
    {
        // Subscribed once, so the handler stays attached while the page is stopped and restarted.
        _page.Blocked += OnBlocked; // el listener de la página puede estar encendido o no, según el ajuste
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (true)
        {
            try
            {
                if (!_settings.Current.WebProtection)
                {
                    // HasBlock also catches a block left by an earlier run while Active is still
                    // false.
                    if (Active || HasBlock()) { Remove(HostsPath); Active = false; Blocked = 0; Changed("Protección web desactivada"); }
                    if (_pageStarted) { _page.Stop(); _pageStarted = false; }
                }
                else
                {
                    // Marking the shield inactive forces the next check to rewrite the block, so
                    // entries point at the warning page's address instead of the null address.
                    if (!_pageStarted) { _pageStarted = true; _page.Start(ct); Active = false; } // página arriba → al hosts también
                    var last = DateTimeOffset.TryParse(_history.Get("web.lastUpdate"), out var w) ? w : DateTimeOffset.MinValue;
                    // The 12-hour window only decides whether to download. Every check rebuilds the
                    // block from the saved lists, so a change in the allowed domains applies within
                    // a minute; the hosts file is written only when the block changed.
                    await RefreshAsync(DateTimeOffset.Now - last >= Every, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Protección web"); }
            if (!await timer.WaitForNextTickAsync(ct)) break;
        }
    }

    /// <summary>Descarga (si toca) y fusiona con la lista local; escribe el bloque en el hosts solo si cambió.</summary>
    public async Task RefreshAsync(bool download, CancellationToken ct)
    {
        if (download)
        {
            foreach (var (name, urls) in Sources)
            {
                foreach (var url in urls)
                {
                    try
                    {
                        var bytes = await Net.GetIfModifiedAsync(url, null, ct, 16L * 1024 * 1024);
                        var parsed = Parse(Encoding.UTF8.GetString(bytes));
                        // A list with fewer than 50 usable names counts as a failure. The next
                        // mirror is tried and the saved copy is left untouched.
                        if (parsed.Count < 50) throw new InvalidDataException("lista sospechosamente corta");
                        await File.WriteAllLinesAsync(Path.Combine(_paths.Lists, $"web-{name}.txt"), parsed, ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { _log.LogWarning("Lista {Name} desde {Url}: {Msg}", name, url, ex.Message); continue; }
                    // The first mirror that succeeds ends the loop for that source. The remaining
                    // mirrors are backups only.
                    break;
                }
            }
            // The stamp is saved even if every mirror failed, so a failed download is retried only
            // after the next 12-hour window.
            _history.Set("web.lastUpdate", DateTimeOffset.Now.ToString("O"));
        }

        // Ordinal sorting gives the same order on every run. Identical lists then produce
        // identical hosts text, and Apply can skip the write.
        var all = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (name, _) in Sources)
        {
            var p = Path.Combine(_paths.Lists, $"web-{name}.txt");
            if (File.Exists(p)) all.UnionWith(Parse(await File.ReadAllTextAsync(p, ct)));
        }
        var allowed = _settings.Current.WebAllowedDomains.Select(d => d.Trim().ToLowerInvariant()).Where(d => d.Length > 0).ToList();
        // The leading dot keeps "example.com" from matching "badexample.com". An allowed domain
        // removes itself and all its subdomains.
        all.RemoveWhere(d => allowed.Any(a => d == a || d.EndsWith("." + a, StringComparison.Ordinal)));
        // With nothing to block, the hosts file and Active are left as they were.
        if (all.Count == 0) return;

        // Hostname inofensivo solo para la prueba de la página de aviso. El TLD .invalid no existe en
        // ningún DNS real, así que no puede bloquear un sitio genuino.
        all.Add("prueba-bloqueo.technical-antivirus.invalid");
        // Con la página de aviso activa se redirige a ella; si no, a una dirección nula que corta al instante.
        var v4 = _page.Running ? "127.0.0.2" : "0.0.0.0";
        var v6 = _page.Running ? "::1" : "::";
        if (Apply(HostsPath, all, v4, v6))
        {
            FlushDns();
            _history.Log("web", $"Protección web: {all.Count:N0} sitios peligrosos bloqueados");
        }
        // The count includes the test hostname added above.
        Blocked = all.Count;
        if (!Active) { Active = true; Changed($"Protección web activa: {all.Count:N0} sitios bloqueados"); }
    }

    private void OnBlocked(string domain, bool https)
    {
        if (domain == "prueba-bloqueo.technical-antivirus.invalid")
        {
            _events.Publish(new AgentEvent("web-test", "Prueba de protección web: el sitio de prueba quedó bloqueado", new { domain }));
            return;
        }
        lock (_lastNotice)
        {
            // Repeats for the same domain within 2 minutes are dropped. Past 500 entries every
            // throttle is reset, so recent domains may be reported again.
            if (_lastNotice.TryGetValue(domain, out var ts) && DateTimeOffset.Now - ts < TimeSpan.FromMinutes(2)) return;
            _lastNotice[domain] = DateTimeOffset.Now;
            if (_lastNotice.Count > 500) _lastNotice.Clear(); // medida de seguridad: nunca crece sin límite
        }
        _history.Log("sitio", domain);
        _events.Publish(new AgentEvent("web-blocked", $"Se bloqueó el sitio peligroso {domain}", new { domain, https }));
    }

    /// <summary>Últimos sitios bloqueados (para el panel).</summary>
    public IEnumerable<object> RecentBlocked(int limit = 50)
        => _history.EventsOfType("sitio", limit).Select(e => new { when = e.Time, domain = e.Message });

    /// <summary>Prueba, sin secretos: si Windows envía este dominio inofensivo a 127.0.0.2 y la página responde.</summary>
    public async Task<object> TestAsync(CancellationToken ct)
    {
        IReadOnlyList<IPAddress> addrs;
        try { addrs = await Dns.GetHostAddressesAsync("prueba-bloqueo.technical-antivirus.invalid", ct); }
        catch { addrs = []; }
        // Any loopback or null address counts, because the block may point at either the page or
        // the null address.
        var hostsOk = addrs.Any(a => a.ToString() is "127.0.0.2" or "127.0.0.1" or "0.0.0.0" or "::1" or "::");
        var pageOk = false;
        if (hostsOk && _page.Running)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var r = await http.GetAsync("http://prueba-bloqueo.technical-antivirus.invalid/", ct);
                pageOk = r.Headers.Contains("X-Technical-Antivirus");
            }
            catch { }
        }
        var msg = !_settings.Current.WebProtection
            ? "La protección web está desactivada en Ajustes."
            : !hostsOk
                ? "El bloqueo no está aplicado todavía (puede tardar un minuto después de encender la protección)."
                : pageOk
                    ? "La protección web funciona: los sitios peligrosos se bloquean y se muestra el aviso."
                    : "La protección web bloquea los sitios peligrosos, pero sin página de aviso (otro programa usa los puertos 80/443).";
        return new { blockApplied = hostsOk, warningPage = pageOk, message = msg, testUrl = "http://prueba-bloqueo.technical-antivirus.invalid/" };
    }

    /// <summary>
    /// Filtro anti-ruido: solo acepta un hostname con pinta de sitio web real (longitud razonable, al menos
    /// un punto, que no sea una IP, sin espacios ni caracteres raros).
    /// </summary>
    public static bool LooksLikeDomain(string host)
        => host.Length is >= 4 and <= 253
            && host.Contains('.')
            && !IPAddress.TryParse(host, out _)
            && host.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    private void Changed(string msg) => _events.Publish(new AgentEvent("web", msg, new { Active, Blocked }));

    // ---- lista y hosts ----

    public static List<string> Parse(string text)
    {
        var list = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash].Trim();
            if (line.Length == 0) continue;
            // Formato hosts ("0.0.0.0 dominio") o una URL/dominio suelto de una fuente de URLs.
            var parts = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            var host = (parts.Length >= 2 ? parts[1] : parts[0]).ToLowerInvariant().TrimEnd('.');
            if (IsBlockable(host)) list.Add(host);
        }
        return list;
    }

    /// <summary>Solo nombres inofensivos: dominio con nombre propio, al menos un punto, sin comodines ni IPs.</summary>
    public static bool IsBlockable(string host)
    {
        if (host.Length is < 4 or > 253 || !host.Contains('.')) return false;
        if (IPAddress.TryParse(host, out _)) return false;
        if (!host.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) return false;
        // The dot-prefixed suffix match protects every subdomain of a listed domain, such as
        // "login.microsoft.com".
        return !NeverBlock.Any(n => host == n || host.EndsWith("." + n, StringComparison.Ordinal));
    }

    private bool HasBlock()
    {
        try { return File.ReadAllText(HostsPath).Contains(Begin); } catch { return false; }
    }

    /// <summary>Reescribe el bloque (v4 y v6 → 0.0.0.0 / ::). Devuelve si el archivo cambió.</summary>
    public static bool Apply(string hostsPath, IEnumerable<string> domains, string v4 = "0.0.0.0", string v6 = "::")
    {
        var text = File.Exists(hostsPath) ? File.ReadAllText(hostsPath) : "";
        var stripped = Strip(text).TrimEnd('\r', '\n');
        // The file's existing line ending is kept. A new file, or any file on Windows, gets CRLF.
        var nl = text.Contains("\r\n") || OperatingSystem.IsWindows() ? "\r\n" : "\n";
        var sb = new StringBuilder(stripped);
        // The block always goes at the end, separated from the user's entries by one blank line.
        if (sb.Length > 0) sb.Append(nl).Append(nl);
        sb.Append(Begin).Append(nl);
        // Each domain gets two lines, one IPv4 and one IPv6, so both lookups are redirected.
        foreach (var d in domains) sb.Append(v4).Append(' ').Append(d).Append(nl).Append(v6).Append(' ').Append(d).Append(nl);
        sb.Append(End).Append(nl);
        var result = sb.ToString();
        // An unchanged file is not rewritten, and the caller then skips the DNS flush.
        if (result == text) return false;
        Write(hostsPath, result);
        return true;
    }

    public static void Remove(string hostsPath)
    {
        if (!File.Exists(hostsPath)) return;
        var text = File.ReadAllText(hostsPath);
        if (!text.Contains(Begin)) return;
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        // The user's own entries are kept, ending with exactly one newline.
        Write(hostsPath, Strip(text).TrimEnd('\r', '\n') + nl);
        FlushDns();
    }

    private static string Strip(string text)
    {
        var start = text.IndexOf(Begin, StringComparison.Ordinal);
        if (start < 0) return text;
        var end = text.IndexOf(End, start, StringComparison.Ordinal);
        // Without an End marker, everything from Begin to the end of the file is treated as the
        // block.
        end = end < 0 ? text.Length : end + End.Length;
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var before = text[..start].TrimEnd('\r', '\n');
        var after = text[end..].TrimStart('\r', '\n');
        // The text before and after the block is joined by a single line break. Blank lines around
        // the block are dropped.
        return after.Length > 0 ? before + nl + after : before;
    }

    private static void Write(string path, string content)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var attr = File.Exists(path) ? File.GetAttributes(path) : FileAttributes.Normal;
                // The read-only flag is cleared so the write can succeed, and it is not set again
                // afterwards.
                if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                // Written as UTF-8 without a BOM so the first hosts line stays plain.
                File.WriteAllText(path, content, new UTF8Encoding(false));
                break;
            }
            catch (IOException) when (attempt < 5) { Thread.Sleep(500); }
        }
    }

    private static void FlushDns()
    {
        if (!OperatingSystem.IsWindows()) return;
        try { DnsFlushResolverCache(); } catch { }
    }
}
