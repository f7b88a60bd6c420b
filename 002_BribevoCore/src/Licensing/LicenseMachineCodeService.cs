/*
 * Derives a stable identifier for the current Windows machine from five values: disk serial,
 * baseboard serial, MAC addresses of IP-enabled adapters, the serial of the Windows volume, and
 * the registry MachineGuid. Every reader swallows its own failures and returns a fixed text, so
 * BuildMachineCode always yields a value. Each part is normalized, joined with the separator,
 * followed by ApplicationSalt, then hashed with SHA-256 and Base64-encoded. A change in any
 * component changes the whole code, and with it the AES key and integrity hash that
 * LicenseCryptoService derives from it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Bribevo.Core.Licensing
{
    public static class LicenseMachineCodeService
    {
        /// <summary>
        /// NormalizeComponent replaces this separator inside values, so no component can move the
        /// boundaries between parts.
        /// </summary>
        private const string MachineSeparator = "|#|";

        /// <summary>
        /// Only the volume serial number is requested. Name buffers are passed as null with size 0.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string? rootPathName,
            StringBuilder? volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder? fileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// The order of the parts is part of the hashed text; reordering them changes every machine
        /// code already issued.
        /// </summary>
        public static string BuildMachineCode()
        {
            List<string> parts = new List<string>
            {
                NormalizeComponent(ReadDiskSerialNumber()),
                NormalizeComponent(ReadBaseBoardSerialNumber()),
                NormalizeComponent(ReadMacAddresses()),
                NormalizeComponent(ReadSystemVolumeSerialNumber()),
                NormalizeComponent(ReadWindowsMachineGuid()),
            };

            // The result looks like "P1|#|P2|#|P3|#|P4|#|P5|#|" followed by the salt.
            string raw = string.Join(MachineSeparator, parts) + MachineSeparator + LicenseRuntimeConfig.ApplicationSalt;
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // A 32-byte SHA-256 hash always encodes to 44 Base64 characters.
                return Convert.ToBase64String(hash);
            }
        }

        private static string ReadDiskSerialNumber()
        {
            string serial = ReadFirstWmiValue("SELECT SerialNumber FROM Win32_PhysicalMedia WHERE SerialNumber IS NOT NULL", "SerialNumber");
            if (!string.IsNullOrWhiteSpace(serial))
            {
                return serial;
            }

            serial = ReadFirstWmiValue("SELECT SerialNumber FROM Win32_DiskDrive WHERE SerialNumber IS NOT NULL", "SerialNumber");
            if (!string.IsNullOrWhiteSpace(serial))
            {
                return serial;
            }

            return ReadFirstWmiValue("SELECT PNPDeviceID FROM Win32_DiskDrive", "PNPDeviceID");
        }

        private static string ReadBaseBoardSerialNumber()
        {
            return ReadFirstWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
        }

        /// <summary>
        /// Collects trimmed, upper-cased MACs of IP-enabled adapters and sorts them, so WMI's
        /// enumeration order does not affect the result. Returns "NO_MAC" when none are found or
        /// the query throws before any is added.
        /// </summary>
        private static string ReadMacAddresses()
        {
            List<string> values = new List<string>();
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementBaseObject baseObject in collection)
                    {
                        object? macValue = baseObject["MACAddress"];
                        string? mac = Convert.ToString(macValue);
                        if (!string.IsNullOrWhiteSpace(mac))
                        {
                            values.Add(mac.Trim().ToUpperInvariant());
                        }
                    }
                }
            }
            catch
            {
            }

            // For example, "AA:01" and "11:02" become "11:02,AA:01".
            return values.Count == 0 ? "NO_MAC" : string.Join(",", values.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray());
        }

        private static string ReadSystemVolumeSerialNumber()
        {
            try
            {
                // Reads the volume holding the Windows folder. It falls back to "C:\\" only when
                // GetPathRoot returns null.
                string root = System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
                if (GetVolumeInformation(root, null, 0, out uint serialNumber, out _, out _, null, 0))
                {
                    // Formats as eight uppercase hex digits; for example, 305419896 becomes
                    // "12345678".
                    return serialNumber.ToString("X8");
                }
            }
            catch
            {
            }

            return "NO_VOLUME_SN";
        }

        private static string ReadWindowsMachineGuid()
        {
            try
            {
                // Registry.GetValue returns null when the value is missing, and the method then
                // returns the fallback text.
                object? machineGuid = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", null);
                if (machineGuid != null)
                {
                    return Convert.ToString(machineGuid) ?? "NO_MACHINE_GUID";
                }
            }
            catch
            {
            }

            return "NO_MACHINE_GUID";
        }

        /// <summary>
        /// Returns the first non-blank, trimmed value in WMI's result order. Returns "UNKNOWN" when
        /// none exists or the query throws.
        /// </summary>
        private static string ReadFirstWmiValue(string query, string propertyName)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementBaseObject baseObject in collection)
                    {
                        object? value = baseObject[propertyName];
                        string? text = Convert.ToString(value);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text.Trim();
                        }
                    }
                }
            }
            catch
            {
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// For example, " ab|#|c " becomes "AB_C", and a blank or null value becomes "UNKNOWN".
        /// </summary>
        private static string NormalizeComponent(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "UNKNOWN"
                : value!.Trim().Replace(MachineSeparator, "_").ToUpperInvariant();
        }
    }
}
