/*
 * Derives a machine fingerprint by hashing the Windows MachineGuid registry value together with a
 * product salt using SHA-256. The hash is then shortened and formatted into dash-separated groups.
 * If the registry value cannot be read, a fixed fallback string is hashed in its place, so every
 * such machine yields the same ID.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalsaVel.Core.Licensing;

internal static class HardwareIdProvider
{
    private const string ProductSalt = "PRODUCT-SALT-PLACEHOLDER";

    internal static string GetCurrent()
    {
        var machineGuid = ReadMachineGuid();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{machineGuid}|{ProductSalt}"));
        // The 32-byte hash becomes 64 uppercase hex characters, and only the first 32 of them (16
        // bytes) are kept.
        var compact = Convert.ToHexString(bytes)[..32];
        // The 32 kept characters are cut into eight 4-character groups, giving a 39-character
        // "XXXX-XXXX-…-XXXX" string.
        return string.Join("-", Enumerable.Range(0, 8).Select(i => compact.Substring(i * 4, 4)));
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            // A missing key, a missing value or a blank value all fall through to the fallback.
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        catch
        {
        }

        return "MACHINE-GUID-NOT-AVAILABLE";
    }
}
