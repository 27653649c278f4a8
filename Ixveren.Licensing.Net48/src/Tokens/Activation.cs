/*
 * Parses a signed binary activation file into a read-only object. TryRead checks the header and
 * exact length, then copies each fixed-width big-endian field into properties. It keeps the signed
 * prefix and the 64-byte signature apart so that a caller can verify them, since nothing here
 * checks the signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixveren.Licensing.Net48.Tokens
{
    /// <summary>
    /// The binary activation file.
    /// </summary>
    public sealed class Activation
    {
        /// <summary>
        /// ASCII "IA", version 0x01, kid length, kid, then 48 bytes of fields
        /// in wire order, then a 64-byte signature over everything before it.
        /// </summary>
        public static bool TryRead(byte[] data, out Activation activation)
        {
            activation = null;
            // Four bytes are needed before the kid length at index 3 can be read, so shorter input
            // is rejected here.
            if (data == null || data.Length < 4 || data[0] != (byte)'I' || data[1] != (byte)'A' || data[2] != 0x01)
                return false;

            int kidLength = data[3];
            int offset = 4 + kidLength;
            // The length must match exactly, so trailing or missing bytes fail. A 3-byte kid gives
            // offset 7 and a required total of 7 + 48 + 64 = 119 bytes.
            if (kidLength < 1 || kidLength > 64 || data.Length != offset + 48 + 64)
                return false;

            activation = new Activation
            {
                KeyId = Encoding.ASCII.GetString(data, 4, kidLength),
                OfflineLicenceId = (long)ReadUInt(data, offset, 8),
                LicenceId = (int)ReadUInt(data, offset + 8, 4),
                SoftwareId = (int)ReadUInt(data, offset + 12, 2),
                EditionId = (int)ReadUInt(data, offset + 14, 2),
                MachineId = Slice(data, offset + 16, 10),
                ClientNonce = Slice(data, offset + 26, 4),
                Type = data[offset + 30],
                Capabilities = data[offset + 31],
                IssuedAt = DateTimeOffset.FromUnixTimeSeconds((long)ReadUInt(data, offset + 32, 8)),
                ValidTo = DateTimeOffset.FromUnixTimeSeconds((long)ReadUInt(data, offset + 40, 8)),
                SignedBytes = Slice(data, 0, offset + 48),
                Signature = Slice(data, offset + 48, 64),
            };
            return true;
        }

        public string KeyId { get; private set; } = string.Empty;
        public byte[] MachineId { get; private set; } = Array.Empty<byte>();
        public byte[] ClientNonce { get; private set; } = Array.Empty<byte>();
        public byte[] SignedBytes { get; private set; } = Array.Empty<byte>();
        public byte[] Signature { get; private set; } = Array.Empty<byte>();

        /// <summary>
        /// Only TryRead can create instances, so every Activation has passed the length checks.
        /// </summary>
        private Activation()
        {
        }

        public long OfflineLicenceId { get; private set; }
        public int LicenceId { get; private set; }
        public int SoftwareId { get; private set; }
        public int EditionId { get; private set; }
        public int Type { get; private set; }
        public int Capabilities { get; private set; }
        public DateTimeOffset IssuedAt { get; private set; }
        public DateTimeOffset ValidTo { get; private set; }

        /// <summary>
        /// Bit 1 maps to "save" and bit 2 to "print", and other bits are ignored. For example,
        /// Capabilities 3 yields ["save", "print"]. A new list is built on each access.
        /// </summary>
        public IReadOnlyList<string> CapabilityNames => new[]
        {
            (Capabilities & 1) != 0 ? "save" : null,
            (Capabilities & 2) != 0 ? "print" : null,
        }.OfType<string>().ToList();

        private static ulong ReadUInt(byte[] d, int offset, int length)
        {
            ulong value = 0;
            // Reads big-endian, so bytes 01 02 give 0x0102, which is 258.
            for (int i = 0; i < length; i++) value = (value << 8) | d[offset + i];
            return value;
        }

        private static byte[] Slice(byte[] d, int offset, int length)
        {
            var r = new byte[length];
            // The callers' offsets were bounded by the exact-length check in TryRead.
            Buffer.BlockCopy(d, offset, r, 0, length);
            return r;
        }
    }
}
