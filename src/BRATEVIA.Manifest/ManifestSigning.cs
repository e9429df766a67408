using System.Security.Cryptography;
using System.Text;

namespace BRATEVIA.Manifest;

/// <summary>
/// <b>ECDSA P-256 / SHA-256</b> signatures over the exact bytes of the manifest.
///
/// Why this is what makes the updater safe to automate, while the publishing pipeline deliberately has a human in it:
/// the launcher holds no private key, and a man-in-the-middle without one can at worst
/// <i>replay an older validly signed manifest</i>, which the launcher refuses via the sequence number. The publisher holds a copy of the
/// private key and moves no bytes (no git, no network, no process execution).
/// </summary>
public static class ManifestSigning
{
    public const string SignatureFileName = "manifest.sig";
    public const string ManifestFileName  = "manifest.json";

    public sealed record KeyPair(string PrivateKeyPem, string PublicKeyPem, string KeyId);

    public static KeyPair GenerateKeyPair()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var priv = ec.ExportPkcs8PrivateKeyPem();
        var pub  = ec.ExportSubjectPublicKeyInfoPem();
        return new KeyPair(priv, pub, KeyIdOf(pub));
    }

    /// <summary>short fingerprint of the public key (<c>sha256(SubjectPublicKeyInfo) first 16 hex</c>)</summary>
    public static string KeyIdOf(string publicKeyPem)
    {
        using var ec = ECDsa.Create();
        ec.ImportFromPem(publicKeyPem.AsSpan());
        // 16 hex characters are the first 8 bytes of the digest. The key is re-exported as DER
        // before hashing, so PEM line breaks don't change the id.
        return Convert.ToHexString(SHA256.HashData(ec.ExportSubjectPublicKeyInfo()))[..16].ToLowerInvariant();
    }

    /// <summary>P-256 signature, base64, raw R||S (IEEE P1363)</summary>
    public static string Sign(ReadOnlySpan<byte> manifestBytes, string privateKeyPem)
    {
        using var ec = ECDsa.Create();
        ec.ImportFromPem(privateKeyPem.AsSpan());
        // IEEE P1363 gives a fixed 64-byte R||S for P-256, not DER. Verify must use the same
        // format or every signature fails.
        var sig = ec.SignData(manifestBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(sig);
    }

    public static bool Verify(ReadOnlySpan<byte> manifestBytes, string signatureBase64, string publicKeyPem)
    {
        // Blank inputs, bad base64 and cryptographic failures all return false instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyPem))
            return false;
        byte[] sig;
        // Trim lets a .sig file end with a newline.
        try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(publicKeyPem.AsSpan());
            return ec.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        // ImportFromPem throws ArgumentException for text that holds no PEM key.
        catch (Exception e) when (e is CryptographicException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Verifies and parses in one step (audit sweeps use it). The LAUNCHER should not rely
    /// on this method's internal key check - it verifies with the embedded key itself and falls
    /// back to the pinned key stored beside its own executable, so an attacker replacing a single
    /// file cannot switch the trust root (see SelfUpdate.cs).
    /// </summary>
    public static UpdateManifest LoadVerified(byte[] manifestBytes, string signatureBase64, string publicKeyPem)
    {
        // The signature is checked before parsing, so unverified bytes never reach the
        // deserializer.
        if (!Verify(manifestBytes, signatureBase64, publicKeyPem))
            throw new CryptographicException("manifest signature does not verify (not signed with the BRATEVIA publishing key)");
        var m = UpdateManifest.FromBytes(manifestBytes);
        var kid = KeyIdOf(publicKeyPem);
        // A manifest with an empty keyId skips this check and is accepted on the signature alone.
        if (!string.IsNullOrEmpty(m.KeyId) && !string.Equals(m.KeyId, kid, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException($"manifest keyId {m.KeyId} does not match the embedded key {kid}");
        return m;
    }

    /// <summary>the exact bytes the signature covers - pretty-printed JSON, UTF-8, LF (never re-serialize these bytes)</summary>
    public static byte[] CanonicalBytes(UpdateManifest m) => Encoding.UTF8.GetBytes(m.ToJson().Replace("\r\n", "\n"));
}
