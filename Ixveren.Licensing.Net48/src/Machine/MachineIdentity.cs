/*
 * Derives one identity per Windows installation and user. The registry MachineGuid and the current
 * user's SID are joined with a version tag and hashed with SHA-256 to a hex fingerprint. That hex
 * text is hashed again to give the raw hash, a "sha256:"-prefixed claim and a 10-byte id. Current
 * reads both inputs from the running system and passes a shortened computer name, while the
 * constructor accepts them directly.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Ixveren.Licensing.Net48.Crypto;
using Microsoft.Win32;

namespace Ixveren.Licensing.Net48.Machine
{
    /// <summary>
    /// This instance's machine identity, from the Windows MachineGuid and the current user's SID.
    /// MachineGuid is unique per Windows installation, not a hardware ID: cloning a disk clones it.
    /// </summary>
    public sealed class MachineIdentity
    {
        public MachineIdentity(string machineGuid, string userSid, string computerName = null)
        {
            // Empty strings are refused as well as null, so the hash never frames a missing input.
            if (string.IsNullOrEmpty(machineGuid)) throw new ArgumentException("MachineGuid is required.", nameof(machineGuid));
            if (string.IsNullOrEmpty(userSid)) throw new ArgumentException("The Windows user SID is required.", nameof(userSid));

            using (SHA256 sha256 = SHA256.Create())
            {
                // The separator keeps adjacent inputs from running together, and the version tag
                // means a new scheme yields new fingerprints.
                Fingerprint = Hex.Lower(sha256.ComputeHash(Encoding.UTF8.GetBytes("ixveren-machine-v1" + FrameSeparator + machineGuid + FrameSeparator + userSid)));
                // This second hash is taken over the 64-character lower-case hex text, not over
                // the first hash's bytes.
                MachineHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(Fingerprint));
            }

            MachineClaim = "sha256:" + Hex.Lower(MachineHash);
            // The id is the first 10 of the hash's 32 bytes.
            MachineId = MachineHash.Take(10).ToArray();
            ComputerName = computerName;
        }

        /// <summary>Hex SHA-256 of "ixveren-machine-v1|MachineGuid|UserSid".</summary>
        public string Fingerprint { get; }
        public byte[] MachineHash { get; }
        public string MachineClaim { get; }
        public byte[] MachineId { get; }
        public string ComputerName { get; }

        /// <summary>HKLM\SOFTWARE\Microsoft\Cryptography:MachineGuid, from the 64-bit registry view.</summary>
        public static MachineIdentity Current()
        {
            // The 64-bit view reads the real hive even from a 32-bit process, whose default view
            // would be redirected.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string guid = key?.GetValue("MachineGuid") as string
                    ?? throw new InvalidOperationException("MachineGuid not found in the registry.");

                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    string userSid = identity.User?.Value ?? throw new InvalidOperationException("Windows user SID not available.");
                    string computerName = System.Environment.MachineName;
                    // A 150-character name becomes its first 100 characters, and names of 100 or
                    // fewer pass unchanged.
                    return new MachineIdentity(guid, userSid, computerName.Length <= ComputerNameLimit ? computerName : computerName.Substring(0, ComputerNameLimit));
                }
            }
        }

        private const string FrameSeparator = "|";

        private const int ComputerNameLimit = 100;
    }
}
