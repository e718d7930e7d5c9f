/*
 * Starts an executable inside each active interactive Windows session that is not already running
 * a process of the same name, from a service in session 0. LaunchInActiveSessions enumerates
 * sessions through WTS and filters them, then calls Launch for each one left. Launch takes that
 * session user's token, builds the user's environment block and creates the process on the
 * interactive desktop. Native buffers and handles are released in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace LanviVan.Core;

/// <summary>
/// Arranca un proceso en la sesión de un usuario (el escritorio activo) desde una
/// sesión 0 del servicio, usando el token de ese usuario.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UserSession
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version,
        out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr env);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, StringBuilder cmd,
        IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string? dir,
        ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>Lanza <paramref name="exe"/> (con <paramref name="args"/>) en cada sesión de
    /// escritorio que no lo tenga abierto ya. Devuelve cuántas sesiones lo recibieron.</summary>
    public static int LaunchInActiveSessions(string exe, string args)
    {
        var name = Path.GetFileNameWithoutExtension(exe);
        int launched = 0;
        // If enumeration fails, nothing is launched and 0 is returned; the buffer is only freed
        // once enumeration has succeeded.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buf, out var count)) return 0;
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                // The buffer is a packed array of WTS_SESSION_INFO, so entry i starts i * size
                // bytes in; if size is 24, entry 2 begins at byte 48.
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(buf + i * size);
                // State 0 is treated as active, and session 0 is skipped because it is the
                // services session with no user desktop.
                if (s.State != 0 /* Active */ || s.SessionID == 0) continue;

                // Matching uses the file name without its extension, so any process with that name
                // in the session counts; a process whose SessionId cannot be read is ignored.
                bool already = Process.GetProcessesByName(name)
                    .Any(p => { try { return p.SessionId == s.SessionID; } catch { return false; } });
                if (already) continue;

                if (Launch(s.SessionID, exe, args)) launched++;
            }
        }
        finally { WTSFreeMemory(buf); }
        return launched;
    }

    private static bool Launch(int session, string exe, string args)
    {
        // If no user token is available for this session, it is skipped and not counted.
        if (!WTSQueryUserToken(session, out var token)) return false;
        IntPtr env = IntPtr.Zero;
        try
        {
            // The result is not checked; if this fails, env stays zero and the finally block skips
            // DestroyEnvironmentBlock.
            CreateEnvironmentBlock(out env, token, false);
            // winsta0\default is the interactive desktop, so the process shows up for the
            // logged-on user.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // The exe path is quoted so paths with spaces parse correctly; a StringBuilder is used
            // because CreateProcessAsUser may write into the command-line buffer.
            var cmd = new StringBuilder("\"" + exe + "\" " + args);
            if (!CreateProcessAsUser(token, null, cmd, IntPtr.Zero, IntPtr.Zero, false,
                    0x00000400 /* CREATE_UNICODE_ENVIRONMENT */, env, Path.GetDirectoryName(exe), ref si, out var pi))
                return false;
            // Closing these handles does not stop the new process; they are simply not needed
            // here.
            CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
            return true;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Sequential layout with Unicode strings matches the wide-character STARTUPINFO that
    /// CreateProcessAsUser reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string lpReserved; public string lpDesktop; public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
    private struct WTS_SESSION_INFO { public int SessionID; public IntPtr pWinStationName; public int State; }
}
