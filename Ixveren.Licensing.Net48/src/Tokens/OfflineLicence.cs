/*
 * Holds one verified offline licence, either a self-service signed token or an institutional
 * activation blob. It gives the kind and value to pass on: the raw token, or the activation bytes
 * as Base64url.
 */
using System;
using System.Collections.Generic;
using Ixveren.Licensing.Net48.Crypto;
namespace Ixveren.Licensing.Net48.Tokens;
public sealed record OfflineLicence(string Stored, long OfflineLicenceId, int LicenceId,
    int SoftwareId, int EditionId, IReadOnlyList<string> Caps, DateTimeOffset ValidTo,
    DateTimeOffset IssuedAt, string Nonce, bool Institutional, byte[]? ActivationBytes)
{
    public const string ActivationPrefix = "activation:";
    public string AppKind => Institutional ? "activation" : "offline";
    public string AppValue => Institutional ? Base64Url.Encode(ActivationBytes!) : Stored;
    public static string InstitutionalNonce(byte[] clientNonce) => "inst:" + Hex.Lower(clientNonce);
}
