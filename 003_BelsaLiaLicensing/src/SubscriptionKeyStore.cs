/*
 * Keeps one subscription key per app id, encrypted with Windows DPAPI for the current user, in two
 * copies: a base64 file under local application data and a string value under a per-app HKCU
 * subkey. Save trims the key and writes both copies. TryLoad reads the file first and uses the
 * registry only when the file is absent, empty, or cannot be decoded or decrypted. Both copies use
 * the same entropy built from the sanitized app id, so a blob stored for one app id will not
 * decrypt under another. Every I/O step swallows exceptions, so a failure shows only as a false
 * result or a missing copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BelsaLia.Licensing;

/// <summary>
/// Persists the user's subscription key locally so activation is a one-time step.
/// Priority order:
/// 1) User profile file (primary, non-HKCU)
/// 2) HKCU registry (secondary)
///
/// Security:
/// - File stores DPAPI-encrypted blob (user scope)
/// - Registry stores DPAPI-encrypted blob (user scope)
/// </summary>
internal sealed class SubscriptionKeyStore
{
    private const string RegistryRoot = @"Software\BelsaLia\Licensing";
    private const string RegistryValueName = "subscriptionKey";

    /// <summary>
    /// App id with invalid file-name characters replaced by '_'. It names the file and the registry
    /// subkey and feeds the entropy, so all three stay consistent.
    /// </summary>
    private readonly string _safeAppId;
    private readonly string _userPath;

    public SubscriptionKeyStore(string appId)
    {
        _safeAppId = MakeSafeFileName(appId);
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelsaLia",
            "Licensing");
        _userPath = Path.Combine(dir, _safeAppId + ".key");
    }

    public bool TryLoad(out string key)
    {
        key = string.Empty;

        // A corrupt or undecryptable file returns false here rather than throwing, so the registry
        // copy still gets a chance.
        if (TryReadFromFile(out key))
            return true;

        if (TryReadFromRegistry(out key))
            return true;

        return false;
    }

    public void Save(string subscriptionKey)
    {
        // Null becomes empty, and empty or whitespace-only input returns early, so existing copies
        // are never overwritten with a blank key.
        var normalized = (subscriptionKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        // The two writes are independent: each catches its own exceptions, so a failed file write
        // does not prevent the registry write.
        WriteFile(normalized);
        WriteRegistry(normalized);
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_userPath))
                File.Delete(_userPath);
        }
        catch { }

        try
        {
            // CreateSubKey creates the subkey if it is missing, and DeleteValue with false does
            // not throw when the value is absent.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryRoot + @"\" + _safeAppId, true);
            key?.DeleteValue(RegistryValueName, false);
        }
        catch { }
    }

    private bool TryReadFromFile(out string key)
    {
        key = string.Empty;
        try
        {
            if (!File.Exists(_userPath)) return false;

            var stored = File.ReadAllText(_userPath, Encoding.UTF8).Trim();
            if (string.IsNullOrWhiteSpace(stored)) return false;

            // Bad base64, or a blob written by another user or with other entropy, throws here and
            // is reported as false by the catch.
            var cipher = Convert.FromBase64String(stored);
            var plain = ProtectedData.Unprotect(cipher, BuildEntropy(), DataProtectionScope.CurrentUser);
            key = Encoding.UTF8.GetString(plain).Trim();
            return !string.IsNullOrWhiteSpace(key);
        }
        catch
        {
            return false;
        }
    }

    private bool TryReadFromRegistry(out string key)
    {
        key = string.Empty;
        try
        {
            using var regKey = Registry.CurrentUser.OpenSubKey(RegistryRoot + @"\" + _safeAppId, false);
            var stored = regKey?.GetValue(RegistryValueName) as string;
            if (string.IsNullOrWhiteSpace(stored)) return false;

            var cipher = Convert.FromBase64String(stored);
            var plain = ProtectedData.Unprotect(cipher, BuildEntropy(), DataProtectionScope.CurrentUser);
            key = Encoding.UTF8.GetString(plain).Trim();
            return !string.IsNullOrWhiteSpace(key);
        }
        catch
        {
            return false;
        }
    }

    private void WriteFile(string subscriptionKey)
    {
        try
        {
            var dir = Path.GetDirectoryName(_userPath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

            var plain = Encoding.UTF8.GetBytes(subscriptionKey);
            var cipher = ProtectedData.Protect(plain, BuildEntropy(), DataProtectionScope.CurrentUser);
            File.WriteAllText(_userPath, Convert.ToBase64String(cipher), Encoding.UTF8);
        }
        catch { }
    }

    private void WriteRegistry(string subscriptionKey)
    {
        try
        {
            using var regKey = Registry.CurrentUser.CreateSubKey(RegistryRoot + @"\" + _safeAppId, true);
            if (regKey is null) return;

            var plain = Encoding.UTF8.GetBytes(subscriptionKey);
            var cipher = ProtectedData.Protect(plain, BuildEntropy(), DataProtectionScope.CurrentUser);
            regKey.SetValue(RegistryValueName, Convert.ToBase64String(cipher), RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>
    /// Writes and reads must build identical bytes, so changing this seed makes every previously
    /// stored blob undecryptable.
    /// </summary>
    private byte[] BuildEntropy()
    {
        var seed = $"BelsaLia|{_safeAppId}|subscription|v1";
        return Encoding.UTF8.GetBytes(seed);
    }

    /// <summary>
    /// On Windows, for example, "My:App" becomes "My_App". Backslash is also replaced, which keeps
    /// the id a single registry subkey name. A null raw throws, so the constructor throws too.
    /// </summary>
    internal static string MakeSafeFileName(string raw)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(raw.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }
}
