/*
 * Derives a device identifier by MD5-hashing the hardware UUID read through WMI. The hash is
 * computed once per process, on the first read of Hash, and cached by the Lazy.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DalvaTor.Globals
{
    /// <summary>
    /// A stable, non-reversible device identifier: an MD5 over the hardware UUID
    /// (WMI Win32_ComputerSystemProduct.UUID).
    /// </summary>
    public static class DeviceIdentifier
    {
        private static readonly Lazy<string> Cached = new Lazy<string>(ComputeHash);

        /// <summary>
        /// MD5 hex of the hardware UUID.
        /// </summary>
        public static string Hash => Cached.Value;

        private static string ComputeHash()
        {
            // When WMI yields nothing, the empty string is hashed, so Hash is still a hex string
            // rather than null.
            string raw = ReadComputerSystemUuid() ?? string.Empty;
            using (MD5 md5 = MD5.Create())
            {
                byte[] digest = md5.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest)
                {
                    // Two uppercase hex digits per byte, so the 16 MD5 bytes give 32 characters.
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns the WMI Win32_ComputerSystemProduct.UUID, or null if not readable.
        /// </summary>
        private static string ReadComputerSystemUuid()
        {
            try
            {
                using (ManagementClass product = new ManagementClass("Win32_ComputerSystemProduct"))
                using (ManagementObjectCollection instances = product.GetInstances())
                {
                    // Returns the UUID of the first instance only; the finally disposes that
                    // instance as the return leaves the loop.
                    foreach (ManagementObject instance in instances)
                    {
                        try
                        {
                            return instance.Properties["UUID"]?.Value?.ToString();
                        }
                        finally
                        {
                            instance.Dispose();
                        }
                    }
                }
            }
            catch
            {
                // WMI unavailable.
            }
            // Reached when there are no instances or when WMI threw.
            return null;
        }
    }
}
