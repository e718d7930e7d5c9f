using System.Net.Http;

namespace LanviVan.Core;

/// <summary>
/// Cliente HTTP único para actualizaciones, con sockets reutilizados
/// y descompresión automática.
/// </summary>
public static class Net
{
    private static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        // Connections are recycled every 10 minutes, so the long-lived shared client picks up DNS
        // changes.
        var handler = new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "TechnicalAntivirus/" + (typeof(Net).Assembly.GetName().Version?.ToString(3) ?? "0"));
        return http;
    }

    /// <summary>Descarga solo si el archivo cambió desde <paramref name="since"/>; devuelve null si no.</summary>
    public static async Task<byte[]?> GetIfModifiedAsync(string url, DateTimeOffset? since = null,
        CancellationToken ct = default, long maxBytes = 64 * 1024 * 1024)
    {
        return (await GetWithDateAsync(url, since, ct, maxBytes)).Bytes;
    }

    /// <summary>Como GetIfModifiedAsync, y además devuelve de qué minuto es lo descargado
    /// (última modificación reportada por el servidor) para guardarlo como nueva referencia.</summary>
    public static async Task<(byte[]? Bytes, DateTimeOffset? Date)> GetWithDateAsync(string url,
        DateTimeOffset? since, CancellationToken ct, long maxBytes = 64 * 1024 * 1024)
    {
        // The scheme is checked before any request is built, so no plain HTTP request is ever
        // sent.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Solo se permiten descargas HTTPS");

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (since is { } d) req.Headers.IfModifiedSince = d;
        // ResponseHeadersRead lets the status and declared size be checked before any of the body
        // is buffered.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 304 returns no bytes and hands back the caller's own date, so the stored reference
        // only moves when something was actually downloaded.
        if (res.StatusCode == System.Net.HttpStatusCode.NotModified) return (null, since);
        res.EnsureSuccessStatusCode();
        // Content-Length can be absent, so this only rejects early; the read loop below enforces
        // the limit on the bytes actually received.
        if (res.Content.Headers.ContentLength > maxBytes)
            throw new InvalidDataException("Archivo demasiado grande");

        await using var body = await res.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = await body.ReadAsync(buf, ct)) > 0)
        {
            ms.Write(buf, 0, n);
            // The check runs after each write, so at most one 80 KiB buffer beyond maxBytes is
            // held before the download is abandoned.
            if (ms.Length > maxBytes) throw new InvalidDataException("Archivo demasiado grande");
        }

        return (ms.ToArray(), res.Content.Headers.LastModified);
    }
}
