using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BelsaLia.Licensing;

/// <summary>
/// A stable id for this machine, the same for every app and run: the SHA-256 of Windows' MachineGuid,
/// or, where the registry has none (as under Mono), of /etc/machine-id or the machine name.
/// </summary>
public static class DeviceFingerprint
{
    public static string GetDeviceId()
    {
        var source = ReadMachineGuid() ?? ReadMachineIdFile() ?? "host:" + Environment.MachineName;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("BelsaLia|device|" + source));
        return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            var value = key?.GetValue("MachineGuid") as string;
            return string.IsNullOrWhiteSpace(value) ? null : "guid:" + value!.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadMachineIdFile()
    {
        try
        {
            var value = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
            return value.Length == 0 ? null : "machine-id:" + value;
        }
        catch
        {
            return null;
        }
    }
}
