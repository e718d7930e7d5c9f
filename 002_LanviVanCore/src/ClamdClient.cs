using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace LanviVan.Core;

/// <summary>Veredicto del motor para un contenido.</summary>
public sealed record EngineScan(ScanVerdict Verdict, string? Signature, string? Error = null);

/// <summary>
/// Cliente del protocolo TCP de clamd (órdenes con prefijo «z», terminadas en NUL).
/// Un fallo de conexión se lanza como excepción: quien escanea lo convierte en Error.
/// </summary>
public sealed class ClamdClient(string host, int port)
{
    private const int Chunk = 64 * 1024;

    /// <summary>Envía el contenido con zINSTREAM (trozos con su longitud en 4 bytes big-endian; uno vacío al final).</summary>
    public async Task<EngineScan> ScanStreamAsync(Stream stream, CancellationToken ct)
    {
        using var tcp = await ConnectAsync(ct);
        var net = tcp.GetStream();
        await net.WriteAsync(Encoding.ASCII.GetBytes("zINSTREAM\0"), ct);
        var buf = new byte[4 + Chunk];
        int n;
        while ((n = await stream.ReadAsync(buf.AsMemory(4, Chunk), ct)) > 0)
        {
            BinaryPrimitives.WriteUInt32BigEndian(buf, (uint)n);
            await net.WriteAsync(buf.AsMemory(0, 4 + n), ct);
        }
        await net.WriteAsync(new byte[4], ct);
        return Parse(await ReadReplyAsync(net, ct));
    }

    /// <summary>Versión del motor y de sus firmas, p. ej. «ClamAV 1.4.6/27480/Mon Dec 14 09:00:00 2026».</summary>
    public Task<string> VersionAsync(CancellationToken ct) => CommandAsync("zVERSION\0", ct);

    /// <summary>Pide a clamd que vuelva a cargar las firmas («RELOADING»).</summary>
    public Task<string> ReloadAsync(CancellationToken ct) => CommandAsync("zRELOAD\0", ct);

    /// <summary>«stream: OK», «stream: NOMBRE FOUND» o «… ERROR».</summary>
    public static EngineScan Parse(string reply)
    {
        var text = reply.StartsWith("stream: ", StringComparison.Ordinal) ? reply["stream: ".Length..] : reply;
        if (text == "OK") return new EngineScan(ScanVerdict.Clean, null);
        if (text.EndsWith(" FOUND", StringComparison.Ordinal))
            return new EngineScan(ScanVerdict.Infected, text[..^" FOUND".Length]);
        return new EngineScan(ScanVerdict.Error, null, text.EndsWith(" ERROR", StringComparison.Ordinal) ? text[..^" ERROR".Length] : text);
    }

    private async Task<string> CommandAsync(string command, CancellationToken ct)
    {
        using var tcp = await ConnectAsync(ct);
        var net = tcp.GetStream();
        await net.WriteAsync(Encoding.ASCII.GetBytes(command), ct);
        return await ReadReplyAsync(net, ct);
    }

    private async Task<TcpClient> ConnectAsync(CancellationToken ct)
    {
        var tcp = new TcpClient();
        try { await tcp.ConnectAsync(host, port, ct); }
        catch { tcp.Dispose(); throw; }
        return tcp;
    }

    private static async Task<string> ReadReplyAsync(NetworkStream net, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buf = new byte[1024];
        int n;
        while ((n = await net.ReadAsync(buf, ct)) > 0)
        {
            var end = Array.IndexOf(buf, (byte)0, 0, n);
            ms.Write(buf, 0, end < 0 ? n : end);
            if (end >= 0) break;
        }
        return Encoding.UTF8.GetString(ms.ToArray()).Trim();
    }
}
