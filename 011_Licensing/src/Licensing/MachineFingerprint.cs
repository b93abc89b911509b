/*
 * Builds a lowercase hex SHA-256 fingerprint of the machine, on Windows from three WMI values and
 * elsewhere from the machine name and OS version string. The same inputs give the same
 * 64-character ID, which the licensing code compares with a product's hardware ID and uses to
 * derive the clock record key.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text;
using System.Security.Cryptography;

namespace Licensing;

/// <summary>
/// Generates a hardware fingerprint.
/// On Windows: baseboard serial + processor ID + first disk serial (via WMI).
/// Elsewhere: machine name + OS version.
/// </summary>
internal static class MachineFingerprint
{
    public static string GetMachineId()
    {
        if (OperatingSystem.IsWindows())
            return GetWindowsMachineId();
        return GetLinuxMachineId();
    }

    [SupportedOSPlatform("windows")]
    private static string GetWindowsMachineId()
    {
        // Use WMI: Win32_BaseBoard SerialNumber + Win32_Processor ProcessorId + Win32_DiskDrive SerialNumber
        var sb = new System.Text.StringBuilder();
        // Values are joined with colons before hashing; a failed query contributes an empty
        // string, so an ID is still produced but from fewer inputs.
        sb.Append(GetWmiProperty("Win32_BaseBoard", "SerialNumber"));
        sb.Append(':');
        sb.Append(GetWmiProperty("Win32_Processor", "ProcessorId"));
        sb.Append(':');
        sb.Append(GetWmiProperty("Win32_DiskDrive WHERE Index=0", "SerialNumber"));
        return Hash(sb.ToString());
    }

    private static string GetLinuxMachineId()
    {
        return Hash($"{Environment.MachineName}:{Environment.OSVersion}");
    }

    private static string Hash(string input) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    [SupportedOSPlatform("windows")]
    private static string GetWmiProperty(string wmiClass, string property)
    {
        try
        {
            // Use ManagementObjectSearcher for robust WMI queries
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            // Returns the first non-empty value, trimmed, so with several matching objects only
            // the first one listed with a value is used.
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                var val = obj[property]?.ToString();
                if (!string.IsNullOrEmpty(val))
                    return val.Trim();
            }
        }
        catch { }
        return string.Empty;
    }
}
