/*
 * Provides the shared secret for the local API. An existing token file is reused if its trimmed
 * content holds at least 32 characters. Otherwise a fresh random token is written and access to
 * the file is restricted in a way that depends on the platform.
 */
using System.Security.Cryptography;
using LanviVan.Core;

namespace LanviVan.Agent;

// El token de la API local: el servicio lo genera; SYSTEM y administradores lo controlan, los usuarios sólo lo leen.
public static class ApiToken
{
    public static string LoadOrCreate(AppPaths paths)
    {
        if (File.Exists(paths.ApiToken))
        {
            var existing = File.ReadAllText(paths.ApiToken).Trim();
            // A missing, shorter or whitespace-only file is replaced; an accepted file is returned
            // without reapplying permissions.
            if (existing.Length >= 32) return existing;
        }
        // 32 random bytes become 64 lowercase hex characters, which passes the length check on
        // later loads.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        File.WriteAllText(paths.ApiToken, token);
        if (OperatingSystem.IsWindows())
        {
            SetAcl(paths.ApiToken);
        }
        else
        {
            // Owner read/write and group read only, i.e. mode 0640.
            File.SetUnixFileMode(paths.ApiToken, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead);
        }
        return token;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void SetAcl(string path)
    {
        var acl = new System.Security.AccessControl.FileSecurity();
        // Turns off inheritance and drops inherited rules, so only the three rules added below
        // apply.
        acl.SetAccessRuleProtection(true, false);
        acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
            System.Security.AccessControl.FileSystemRights.Read, System.Security.AccessControl.AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(acl);
    }
}
