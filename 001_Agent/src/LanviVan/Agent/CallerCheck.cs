/*
 * Lets a local API request through only if it comes over loopback from the UI executable one
 * directory above the agent. The caller is found by mapping the client's TCP port to its owning
 * PID and image path. Off Windows, or when that executable is absent, every request passes.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;
using LanviVan.Core;

namespace LanviVan.Agent;

// Sólo la UI instalada junto al servicio, conectada por loopback, puede llamar a la API local.
public static class CallerCheck
{
    private static readonly string InstallDir = FileScanner.Normalize(
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..")));
    private static readonly string Ui = Path.Combine(InstallDir, "technical-antivirus.exe");

    public static bool IsTrusted(HttpContext ctx, out string? who)
    {
        who = null;
        if (!OperatingSystem.IsWindows() || !File.Exists(Ui)) return true;
        if (ctx.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote)) return false;
        // Only IPv4 rows are read, so a caller on IPv6 loopback gets no PID and is refused.
        var pid = OwnerPid(ctx.Connection.RemotePort, ctx.Connection.LocalPort);
        if (pid is null) return false;
        try
        {
            using var proc = Process.GetProcessById(pid.Value);
            who = ProcessGuard.ImagePath(proc);
        }
        catch
        {
            return false;
        }
        return who is not null
            && string.Equals(Path.GetFullPath(who), Ui, StringComparison.OrdinalIgnoreCase);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRowOwnerPid
    {
        public uint State, LocalAddr, LocalPort, RemoteAddr, RemotePort, OwningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

    private static int? OwnerPid(int clientPort, int serverPort)
    {
        int size = 0;
        // The first call only reports the needed size; if the table grows before the second call,
        // that call fails and null is returned.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 5, 0); // AF_INET, PID de propietario
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buffer, ref size, false, 2, 5, 0) != 0) return null;
            int count = Marshal.ReadInt32(buffer);
            int rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
            for (var i = 0; i < count; i++)
            {
                // Rows start after the 4-byte entry count.
                var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(buffer + 4 + (i * rowSize));
                // Matching local port to the client port and remote port to the server port
                // selects the client's end of the connection, not the server's own row. Port
                // undoes the byte order, e.g. raw 0x901F becomes 0x1F90, which is port 8080.
                if (Port(row.LocalPort) == clientPort && Port(row.RemotePort) == serverPort)
                    return (int)row.OwningPid;
            }
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // TCP_TABLE_CLASS guarda los puertos como dword con los bytes invertidos.
    private static int Port(uint raw) => ((int)raw & 0xFF) << 8 | (int)(raw >>> 8 & 0xFF);
}
