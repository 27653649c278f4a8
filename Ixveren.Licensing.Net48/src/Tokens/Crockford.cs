using System;
using System.Text;

namespace Ixveren.Licensing.Net48.Tokens
{
    /// <summary>
    /// Crockford base32 with its check character. O, I and L are read as their digit aliases and U is rejected.
    /// </summary>
    public static class Crockford
    {
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Output has (n*8+4)/5 symbols; 19 bytes give 152 bits and 31 symbols, the last holding 2
        /// data bits and 3 zero bits.
        /// </summary>
        public static string Encode(byte[] data)
        {
            var builder = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0;
            int bits = 0;
            foreach (byte value in data)
            {
                buffer = buffer << 8 | value;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    builder.Append(Alphabet[buffer >> bits & 31]);
                }
            }
            // Leftover bits are moved to the top of a final symbol with zeros below them, which
            // Decode insists on.
            if (bits > 0)
                builder.Append(Alphabet[(buffer << 5 - bits) & 31]);
            return builder.ToString();
        }

        /// <summary>-1 for a character outside the alphabet after the aliases.</summary>
        public static int ValueOf(char c)
        {
            char upper = char.ToUpperInvariant(c);
            if (upper >= '0' && upper <= '9')
                return upper - '0';
            switch (upper)
            {
                case 'O':
                    return 0;
                case 'I':
                case 'L':
                    return 1;
                case 'U':
                    return -1;
                default:
                    // Only letters other than I, L, O and U reach IndexOf, and all of them are in
                    // the alphabet, so this gives 10 to 31; 'k' becomes 19.
                    return upper >= 'A' && upper <= 'Z' ? Alphabet.IndexOf(upper) : -1;
            }
        }

        /// <summary>Drops dashes and whitespace and aliases to the canonical alphabet; null for any other character.</summary>
        public static string Normalize(string text)
        {
            if (text == null)
                return null;
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '-' || char.IsWhiteSpace(c))
                    continue;
                int value = ValueOf(c);
                if (value < 0)
                    return null;
                builder.Append(Alphabet[value]);
            }
            return builder.ToString();
        }

        public static byte[] Decode(string normalized, int byteCount)
        {
            // The length must be exactly what Encode produces for byteCount bytes, e.g. 31 symbols
            // for 19 bytes.
            if (normalized == null || normalized.Length != (byteCount * 8 + 4) / 5)
                return null;
            byte[] output = new byte[byteCount];
            int buffer = 0, bits = 0, written = 0;
            foreach (char c in normalized)
            {
                int value = ValueOf(c);
                if (value < 0)
                    return null;
                buffer = (buffer << 5 | value) & 0xFFFF;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    if (written == byteCount)
                        return null;
                    output[written++] = (byte)(buffer >> bits);
                }
            }
            // The unused tail bits must be zero, so each byte array has one accepted spelling; 31
            // symbols for 19 bytes leave 3 bits that must all be 0.
            return written == byteCount && (buffer & (1 << bits) - 1) == 0 ? output : null;
        }

        /// <summary>Inserts a dash every `size` characters for display.</summary>
        public static string Group(string text, int size)
        {
            // size must be positive; "ABCDEFGHIJ" with 4 gives ABCD-EFGH-IJ.
            var builder = new StringBuilder(text.Length + text.Length / size);
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0 && i % size == 0)
                    builder.Append('-');
                builder.Append(text[i]);
            }
            return builder.ToString();
        }

        /// <summary>A Luhn mod 32 check character over a normalised string (not Crockford's mod 37 check symbol).</summary>
        public static char CheckCharacter(string normalized)
        {
            int sum = LuhnSum(normalized, doubleFirst: true);
            // Picks the value that brings the full sum to a multiple of 32; for "1" the doubled 1
            // gives 2, so the check is 30, 'Y'.
            return Alphabet[((32 - sum % 32) % 32)];
        }

        public static bool HasValidCheckCharacter(string normalized)
        {
            // The last character is the check itself and is not doubled, so parity starts
            // undoubled; "1Y" sums 30 + 2 = 32.
            return normalized.Length > 1 && LuhnSum(normalized, doubleFirst: false) % 32 == 0;
        }

        public static string ActivationToText(byte[] activation)
        {
            return Group(Encode(activation), 5);
        }

        /// <summary>The bytes encoded in an activation text, or null.</summary>
        public static byte[] ActivationFromText(string text)
        {
            string normalized = Normalize(text);
            // The byte count is floor(length*5/8), which Decode cross-checks: 31 symbols give 19
            // bytes, but 3 symbols give 1 byte whose encoding is 2 symbols, so null.
            return string.IsNullOrEmpty(normalized) ? null : Decode(normalized, normalized.Length * 5 / 8);
        }

        private static int LuhnSum(string normalized, bool doubleFirst)
        {
            int sum = 0;
            bool doubled = doubleFirst;
            for (int i = normalized.Length - 1; i >= 0; i--)
            {
                int digit = ValueOf(normalized[i]);
                if (doubled)
                {
                    digit <<= 1;
                    // Folds the doubled value into its base-32 digit sum; 20 doubles to 40, which
                    // becomes 1 + 8 = 9.
                    digit = digit / 32 + digit % 32;
                }
                sum += digit;
                doubled = !doubled;
            }
            return sum;
        }
    }
}
