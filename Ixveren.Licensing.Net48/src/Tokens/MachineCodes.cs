/*
 * Builds the typed machine code: a 19-byte body is Crockford-encoded, given a Luhn mod 32 check
 * character and split into dash-separated groups of four.
 */
using System;

namespace Ixveren.Licensing.Net48.Tokens
{
    /// <summary>
    /// Machine code format 1. Software and edition ids are
    /// one byte each in this format, so ids above 255 need a later format revision.
    /// </summary>
    public static class MachineCodes
    {
        public const int NonceLength = 4;

        public static string Format(int softwareId, int editionId, byte[] machineId, byte[] clientNonce, DateTime requestDate)
        {
            if (softwareId < 0 || softwareId > 255 || editionId < 0 || editionId > 255)
                throw new InvalidOperationException("Machine code format 1 holds software and edition ids up to 255.");
            if (machineId == null || machineId.Length != 10 || clientNonce == null || clientNonce.Length != NonceLength)
                throw new InvalidOperationException("Machine id must be 10 bytes and the nonce 4 bytes.");
            // Whole days since the Unix epoch, ignoring the time of day; the count must fit the
            // two bytes written at offsets 17 and 18.
            int day = (int)(requestDate.Date - new DateTime(1970, 1, 1)).TotalDays;
            if (day < 0 || day > 0xFFFF)
                throw new InvalidOperationException("Request date out of range.");

            byte[] body = new byte[19];
            // The layout is version 1, software id, edition id, machine id at 3..12, nonce at
            // 13..16, then the day big-endian, so day 20000 (0x4E20) is stored as 0x4E then 0x20.
            body[0] = 1;
            body[1] = (byte)softwareId;
            body[2] = (byte)editionId;
            Buffer.BlockCopy(machineId, 0, body, 3, 10);
            Buffer.BlockCopy(clientNonce, 0, body, 13, NonceLength);
            body[17] = (byte)(day >> 8);
            body[18] = (byte)day;

            string base32 = Crockford.Encode(body);
            // 31 symbols plus the check make 32 characters, giving eight groups of four.
            return Crockford.Group(base32 + Crockford.CheckCharacter(base32), 4);
        }
    }
}
