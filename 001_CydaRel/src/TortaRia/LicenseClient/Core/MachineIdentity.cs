/*
 * Derives a 15-character machine code from the Windows machine GUID and the computer, domain and
 * user names. The code is cached in a per-user registry value, so later calls return the stored
 * code. The same key also holds older saved credentials, which can be read, read for the username
 * alone, or deleted. Registry failures are swallowed and reported as empty or null.
 */
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace TortaRia.LicenseClient.Core;

public static class MachineIdentity
{
    private const string LegacyKey = @"SOFTWARE\user_key";
    private const string LegacyValue = "jqm_adimTortaRia";

    /// <summary>
    /// A cached value is used only when it has exactly 15 characters. Once cached, a changed GUID
    /// or a renamed computer no longer alters the code. Writing the cache is best effort.
    /// </summary>
    public static string Current()
    {
        var cached = ReadCached();
        if (cached != null)
            return cached;
        var computed = Compute(ReadMachineGuid(),
            Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "",
            Environment.GetEnvironmentVariable("USERDOMAIN") ?? "",
            Environment.GetEnvironmentVariable("USERNAME") ?? "");
        try
        {
            using var subKey = Registry.CurrentUser.CreateSubKey(LegacyKey);
            subKey?.SetValue(LegacyValue, computed, RegistryValueKind.String);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException) { }
        return computed;
    }

    /// <summary>
    /// The pipe-joined text is ANSI-encoded and MD5-hashed to 16 bytes, which render as 32
    /// upper-case hex digits; the first 15 are kept. Missing parts are empty strings but keep their
    /// separators.
    /// </summary>
    public static string Compute(string machineGuid, string computerName, string userDomain, string userName)
    {
        var text = $"{machineGuid}|{computerName}|{userDomain}|{userName}";
        using var md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(NativeMethods.AnsiBytes(text)).Select(static b => b.ToString("X2"))).Substring(0, 15);
    }

    /// <summary>
    /// Returns null unless both values exist as non-empty strings.
    /// </summary>
    public static (string Username, string Password)? LegacyCredentials()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LegacyKey);
            if (key?.GetValue("user_adimTortaRia") is string username
                && key.GetValue("pass_adimTortaRia") is string password
                && username.Length > 0 && password.Length > 0)
            {
                return (username, password);
            }
        }
        catch (Exception exception) when (exception is SecurityException or IOException) { }
        return null;
    }

    /// <summary>
    /// The false argument makes an absent value a no-op rather than an error.
    /// </summary>
    public static void ForgetLegacyCredentials()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LegacyKey, true);
            key?.DeleteValue("user_adimTortaRia", false);
            key?.DeleteValue("pass_adimTortaRia", false);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException) { }
    }

    public static string LegacyUsername()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LegacyKey);
            return key?.GetValue("user_adimTortaRia") as string ?? "";
        }
        catch (Exception exception) when (exception is SecurityException or IOException)
        {
            return "";
        }
    }

    private static string? ReadCached()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LegacyKey);
            return key?.GetValue(LegacyValue) is string value && value.Length == 15 ? value : null;
        }
        catch (Exception exception) when (exception is SecurityException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Always reads the 64-bit registry view, so a 32-bit process sees the same value. Failures
    /// give an empty string, which still goes into the hash.
    /// </summary>
    private static string ReadMachineGuid()
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }
}
