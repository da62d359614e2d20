/*
 * The identity of this machine that licences are bound to: a SHA-256 over the Windows machine
 * GUID (or, off Windows, the OS machine id) and the machine name, as lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace SELTAVEX.LicenseGuard;

public static class SeltavexMachineId
{
    public static string Compute()
    {
        var source = OperatingSystem.IsWindows()
            ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        var bytes = Encoding.UTF8.GetBytes((source ?? "") + "|" + Environment.MachineName);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
