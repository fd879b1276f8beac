/*
 * Derives two identifiers for the device. One is a random install id stored in the current user's
 * registry hive. The other is a SHA-256 fingerprint of the build id, the machine GUID and the
 * current user's SID.
 */
using System;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace BradaLor
{
    internal static class DeviceIdentity
    {
        public static string GetInstallId()
        {
            // CreateSubKey opens the key or creates it, so the first call on a new profile stores
            // a fresh 32-hex-digit id and later calls return that same id.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SYVAVEL\Guard"))
            {
                var value = key.GetValue("InstallId") as string;
                if (string.IsNullOrWhiteSpace(value))
                {
                    value = Guid.NewGuid().ToString("N");
                    key.SetValue("InstallId", value, RegistryValueKind.String);
                }
                return value;
            }
        }

        public static string GetHardwareHash(string buildId)
        {
            var machineGuid = "unknown";
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // Any failure reading the machine GUID is swallowed and leaves the placeholder
                    // in place, so the hash can still be computed.
                    if (key != null) machineGuid = Convert.ToString(key.GetValue("MachineGuid", "unknown"));
                }
            }
            catch { }
            var userSid = "unknown";
            // Only NotImplementedException is caught here, so other errors from the identity
            // lookup reach the caller.
            try { userSid = WindowsIdentity.GetCurrent().User == null ? "unknown" : WindowsIdentity.GetCurrent().User.Value; }
            catch (NotImplementedException) { }
            // The '|' separators keep adjacent parts from running together, and the result is 64
            // uppercase hex characters.
            return CryptoTools.Sha256Hex(Encoding.UTF8.GetBytes("SYVAVEL|" + buildId + "|" + machineGuid + "|" + userSid));
        }
    }
}
