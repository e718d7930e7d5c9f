using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace LanviVan.Core;

/// <summary>
/// Página de aviso de la protección web: el bloque del hosts envía los sitios peligrosos a 127.0.0.2 y ::1,
/// y aquí se atienden los puertos 80 y 443 de esas direcciones. Por HTTP se muestra un aviso que nombra el
/// sitio; por HTTPS no se puede mostrar un certificado ajeno, así que solo se lee el nombre del ClientHello
/// (SNI) y se cierra. Cada visita se avisa con Blocked(dominio, https).
/// </summary>
public sealed class BlockPageServer(ILogger<BlockPageServer> log)
{
    private static readonly IPAddress[] Addresses = [IPAddress.Parse("127.0.0.2"), IPAddress.IPv6Loopback];
    private readonly List<TcpListener> _listeners = [];

    public event Action<string, bool>? Blocked;

    /// <summary>Verdadero mientras el puerto 80 escucha; si no, WebShield apunta el bloque a 0.0.0.0.</summary>
    public bool Running { get; private set; }

    public void Start(CancellationToken ct)
    {
        Stop();
        lock (_listeners)
        {
            foreach (var address in Addresses)
            {
                foreach (var (port, https) in new[] { (80, false), (443, true) })
                {
                    var listener = new TcpListener(address, port);
                    try { listener.Start(); }
                    catch (Exception ex)
                    {
                        // Otro programa tiene el puerto: se sigue sin esa escucha.
                        log.LogWarning("Página de aviso: no se pudo escuchar en {Address} puerto {Port}: {Msg}", address, port, ex.Message);
                        continue;
                    }
                    _listeners.Add(listener);
                    if (!https) Running = true;
                    _ = AcceptAsync(listener, https);
                }
            }
        }
        // Al detenerse el agente se sueltan los puertos.
        ct.Register(Stop);
    }

    public void Stop()
    {
        lock (_listeners)
        {
            foreach (var l in _listeners) l.Stop();
            _listeners.Clear();
            Running = false;
        }
    }

    private async Task AcceptAsync(TcpListener listener, bool https)
    {
        while (true)
        {
            TcpClient client;
            // Stop() cierra el socket y la espera termina con una excepción.
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client, https));
        }
    }

    private async Task ServeAsync(TcpClient client, bool https)
    {
        using (client)
        {
            try
            {
                // Quien no envía nada en 10 s se descarta.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var stream = client.GetStream();
                if (https)
                {
                    var sni = await ReadSniAsync(stream, timeout.Token);
                    if (sni is not null) Raise(sni, true);
                    return;
                }
                var host = await ReadHostAsync(stream, timeout.Token);
                Raise(host, false);
                await stream.WriteAsync(Page(host), timeout.Token);
            }
            catch (Exception ex) { log.LogDebug(ex, "Página de aviso"); }
        }
    }

    private void Raise(string host, bool https)
    {
        host = host.ToLowerInvariant().TrimEnd('.');
        // Solo nombres con pinta de sitio: una visita directa a la IP no se cuenta como sitio bloqueado.
        if (WebShield.LooksLikeDomain(host)) Blocked?.Invoke(host, https);
    }

    /// <summary>Lee la cabecera de la petición HTTP y devuelve el nombre del Host, sin el puerto.</summary>
    private static async Task<string> ReadHostAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var n = 0;
        while (n < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(n), ct);
            if (read == 0) break;
            n += read;
            if (buffer.AsSpan(0, n).IndexOf("\r\n\r\n"u8) >= 0) break;
        }
        foreach (var line in Encoding.Latin1.GetString(buffer, 0, n).Split("\r\n"))
        {
            if (!line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) continue;
            var host = line[5..].Trim();
            var colon = host.LastIndexOf(':');
            if (colon > host.LastIndexOf(']')) host = host[..colon];
            return host.Trim('[', ']').ToLowerInvariant();
        }
        return "";
    }

    private static byte[] Page(string host)
    {
        var site = host.Length > 0 ? WebUtility.HtmlEncode(host) : "este sitio";
        var body = Encoding.UTF8.GetBytes(
            "<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>Sitio bloqueado</title></head>" +
            "<body style=\"font-family:sans-serif;max-width:40em;margin:4em auto\">" +
            $"<h1>Sitio peligroso bloqueado</h1><p>Technical Antivirus impidió abrir <b>{site}</b>: figura en las listas de sitios " +
            "con malware o suplantación (phishing).</p><p>Si confía en este sitio, puede permitirlo en Ajustes &gt; Protección web.</p>" +
            "</body></html>");
        var head = Encoding.ASCII.GetBytes(
            "HTTP/1.1 403 Forbidden\r\nContent-Type: text/html; charset=utf-8\r\nX-Technical-Antivirus: sitio-bloqueado\r\n" +
            $"Cache-Control: no-store\r\nConnection: close\r\nContent-Length: {body.Length}\r\n\r\n");
        return [.. head, .. body];
    }

    /// <summary>Lee el registro TLS con el ClientHello y devuelve el server_name (SNI), o null si no trae.</summary>
    private static async Task<string?> ReadSniAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[5];
        await stream.ReadExactlyAsync(header, ct);
        if (header[0] != 0x16) return null;   // no es un handshake
        var hello = new byte[(header[3] << 8) | header[4]];
        await stream.ReadExactlyAsync(hello, ct);
        var p = hello.AsSpan();
        if (p.Length < 4 || p[0] != 0x01) return null;   // no es un ClientHello
        // tipo(1) + longitud(3) + versión(2) + random(32), luego sesión, cifrados y compresión.
        var i = 4 + 2 + 32;
        if (!Skip(p, ref i, 1) || !Skip(p, ref i, 2) || !Skip(p, ref i, 1) || i + 2 > p.Length) return null;
        var end = Math.Min(p.Length, i + 2 + ((p[i] << 8) | p[i + 1]));
        i += 2;
        while (i + 4 <= end)
        {
            var type = (p[i] << 8) | p[i + 1];
            var len = (p[i + 2] << 8) | p[i + 3];
            i += 4;
            // server_name: longitud de la lista(2), tipo 0 = host_name(1), longitud(2), nombre.
            if (type == 0 && len >= 5 && i + len <= end && p[i + 2] == 0)
            {
                var nameLen = (p[i + 3] << 8) | p[i + 4];
                if (i + 5 + nameLen > end) return null;
                return Encoding.ASCII.GetString(p.Slice(i + 5, nameLen));
            }
            i += len;
        }
        return null;
    }

    /// <summary>Salta un campo precedido por su longitud de 1 o 2 bytes.</summary>
    private static bool Skip(ReadOnlySpan<byte> p, ref int i, int lengthBytes)
    {
        if (i + lengthBytes > p.Length) return false;
        i += lengthBytes + (lengthBytes == 1 ? p[i] : (p[i] << 8) | p[i + 1]);
        return i <= p.Length;
    }
}
