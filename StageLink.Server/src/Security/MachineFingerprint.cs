using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace StageLink.Server.Security;

/// <summary>
/// Calcule l'identifiant stable d'une machine à partir de composants matériels :
/// SHA-256 (64 caractères hex majuscules) de la concaténation, séparée par "|", de :
///   1. SerialNumber de Win32_BaseBoard (carte mère)
///   2. SerialNumber du premier Win32_DiskDrive de type "Fixed hard disk media"
///   3. ProcessorId de Win32_Processor
/// Utilise System.Management (WMI). Si un composant n'est pas lisible, il est
/// remplacé par une chaîne vide, sans planter.
/// </summary>
internal static class MachineFingerprint
{
    public static string Compute()
    {
        var components = new List<string>
        {
            QueryFirst("Win32_BaseBoard", "SerialNumber"),
            QueryFirstFixedDiskSerial(),
            QueryFirst("Win32_Processor", "ProcessorId"),
        };

        // The order of the components and the "|" separator are part of the identity; changing
        // either changes every machine's ID and breaks all existing licences.
        var combined = string.Join("|", components);
        // Unreadable components are empty strings, so a machine with no readable WMI data still
        // gets a fixed hash, the same as any other such machine.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(combined));
        // The hash is 32 bytes, which gives 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    private static string QueryFirst(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (ManagementObject mo in searcher.Get())
            {
                var value = mo[property]?.ToString();
                // Blank values are skipped in favour of the next instance, and the value is
                // trimmed so padding does not change the hash.
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
        }
        catch
        {
            // WMI indisponible/bloqué → composant vide, géré plus bas sans planter.
        }
        return "";
    }

    /// <summary>
    /// Premier disque "Fixed hard disk media" par ordre ordinal de DeviceID
    /// (PHYSICALDRIVE0/1/... — déterministe entre exécutions sur la même machine,
    /// ce qui suffit pour une empreinte stable).
    /// </summary>
    private static string QueryFirstFixedDiskSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT SerialNumber, DeviceID FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'");
            var found = new List<(string DeviceId, string Serial)>();
            foreach (ManagementObject mo in searcher.Get())
            {
                var serial = mo["SerialNumber"]?.ToString();
                // Disks without a serial are ignored, so they cannot become the chosen disk.
                if (string.IsNullOrWhiteSpace(serial)) continue;
                var deviceId = mo["DeviceID"]?.ToString() ?? "";
                found.Add((deviceId, serial.Trim()));
            }
            if (found.Count == 0) return "";
            // The ordinal sort makes the choice independent of WMI enumeration order and culture.
            found.Sort((a, b) => string.CompareOrdinal(a.DeviceId, b.DeviceId));
            return found[0].Serial;
        }
        catch
        {
            // WMI indisponible/bloqué → composant vide, géré plus bas sans planter.
        }
        return "";
    }
}
