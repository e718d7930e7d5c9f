/*
 * Limits a file or directory so that on Windows only the local system account and the
 * Administrators group have access, and on other systems only the owning user. On Windows it can
 * also schedule a file for deletion at the next restart. Each Windows restriction builds a new
 * access list that ignores inherited rules, adds full-control allow rules for the two well-known
 * SIDs, and replaces the object's list with it.
 */
using System.Runtime.InteropServices;

namespace LanviVan.Core;

/// <summary>
/// Permisos del sistema de archivos: solo SYSTEM y los administradores pueden tocar
/// los archivos y carpetas protegidos.
/// </summary>
internal static class FileSecurity
{
    /// <summary>
    /// This is the Win32 delay-until-reboot flag. With a null destination, MoveFileEx registers the
    /// file for deletion at restart instead of moving it.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 0x4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string? newName, int flags);

    public static void RestrictToSystem(string path)
    {
        // Mode 0600 gives the owner read and write access and removes all group and other access.
        if (OperatingSystem.IsWindows()) RestrictWindows(path);
        else File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RestrictWindows(string path)
    {
        var info = new FileInfo(path);
        var sec = new System.Security.AccessControl.FileSecurity();
        // Protecting the list blocks rules inherited from the parent, and preserveInheritance
        // false drops them. The two rules added below are then the only entries, so every other
        // account loses access.
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var type in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid })
        {
            var sid = new System.Security.Principal.SecurityIdentifier(type, null);
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,
                System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        }
        // This replaces the file's whole access list. Nothing here catches the exception thrown if
        // the process cannot change the permissions.
        info.SetAccessControl(sec);
    }

    /// <summary>Igual que <see cref="RestrictToSystem"/>, para un directorio completo.</summary>
    public static void RestrictDirectoryToSystem(string path)
    {
        // Directories also keep the owner execute bit (0700), because without it the owner cannot
        // open or traverse the folder.
        if (OperatingSystem.IsWindows()) RestrictDirectoryWindows(path);
        else File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RestrictDirectoryWindows(string path)
    {
        var info = new DirectoryInfo(path);
        var sec = new System.Security.AccessControl.DirectorySecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var type in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid })
        {
            var sid = new System.Security.Principal.SecurityIdentifier(type, null);
            // The inheritance flags make files and subfolders created later in this directory
            // receive the same two full-control rules.
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        }
        info.SetAccessControl(sec);
    }

    /// <summary>
    /// Programa el borrado del archivo para el próximo reinicio (para archivos que no se
    /// pueden borrar mientras están en uso).
    /// </summary>
    public static void DeleteOnReboot(string path)
    {
        // On other systems this call does nothing.
        if (OperatingSystem.IsWindows()) MoveFileEx(path, null, MoveFileDelayUntilReboot);
    }
}
