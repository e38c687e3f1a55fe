using System.Security.Cryptography;
using System.Text;

namespace LongshotLauncher.Core;

/// <summary>
/// One release key: the release manifest, signed with it, is what you are checking an update
/// against. The trust decision rests here: the manifest's numbers are believed because this key
/// signed them, and a file is installed because the manifest agrees — what a server sends is
/// believed for no other reason.
/// </summary>
/// <param name="Id">First 16 hex digits of the SHA-256 of the public key's SPKI.</param>
/// <param name="Spki">The public key's SPKI, DER.</param>
public sealed record ReleaseKey(
    string Id,
    byte[] Spki)
{
    /// <summary>A key from a base64 X.509 SubjectPublicKeyInfo.</summary>
    public static ReleaseKey FromSpki(string spkiBase64)
    {
        byte[] der = Convert.FromBase64String(spkiBase64);
        // A key that imports is the right kind of thing, not just 256 random bits.
        using var ecdsa = ECDsa.Create();
        // A blob that is not an SPKI throws here, before any Id is made from it.
        ecdsa.ImportSubjectPublicKeyInfo(der, out _);
        if (ecdsa.KeySize != 256) throw new FormatException("A release key is ECDSA P-256.");
        return new ReleaseKey(KeyId(der), der);
    }

    /// <summary>A key from a PEM block.</summary>
    public static ReleaseKey FromPem(string pem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        // Going through SPKI gives a PEM key the same checks and the same Id as the base64 form.
        return FromSpki(Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// The first 16 hex digits of SHA-256 over the public key's SPKI: how a signature names the
    /// key it was made with.
    /// </summary>
    public static string KeyId(byte[] spki) =>
        Convert.ToHexStringLower(SHA256.HashData(spki).AsSpan(0, 8));
}

/// <summary>The keys a launcher release carries, and the way one is added.</summary>
public static class ReleaseKeys
{
    /// <summary>A PEM file whose key is trusted as well.</summary>
    public const string TrustVariable = "LONGSHOT_LAUNCHER_TRUST";

    /// <summary>
    /// The keys this build trusts, plus the one named in the environment, if there is one and it is
    /// there. Unreadable or not-a-key is nothing added, never an error: the keys a launcher was
    /// built with are what is checked against until an update brings something better.
    /// </summary>
    public static IReadOnlyList<ReleaseKey> Current(Func<string, string?>? getenv = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        string? file = getenv(TrustVariable);
        // When the variable is unset or empty, no file is read.
        if (file is not { Length: > 0 }) return BuiltIn;

        // The extra key goes after the built-in ones. The file is read again on every call, and
        // failures are not reported.
        try { return [.. BuiltIn, ReleaseKey.FromPem(File.ReadAllText(file))]; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or CryptographicException or FormatException) { return BuiltIn; }
    }

    /// <summary>
    /// The keys shipped with this release: the one that signs release manifests, and nothing more.
    /// An update is installed when its manifest is signed with one of these.
    /// </summary>
    public static readonly IReadOnlyList<ReleaseKey> BuiltIn =
    [
        ReleaseKey.FromSpki("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5PKAyo4V9MLugswS3bMuUstnNAeNqaQBHbrDfpyhHu58osA/N8hEFI7WXqMwFh1oUFYfLaCe+AkTQ5IlTWirCQ=="),
    ];
}

/// <summary>The release-signed table of file names to SHA-256s.</summary>
public static class SignedSums
{
    /// <summary>A SHA256SUMS file will never legitimately be bigger than this.</summary>
    public const int MaxBytes = 1 << 20;

    /// <summary>
    /// Whether <paramref name="sums"/> was signed (ECDSA P-256, SHA-256, DER) with a key this
    /// launcher trusts: the base64 of <paramref name="sig"/>. A key that shipped changed is one
    /// that no longer verifies; a signature that does not parse is one that fails.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Open(byte[] sums, string sig, IReadOnlyList<ReleaseKey> keys)
    {
        // Sizes are checked before any base64, crypto or parsing work. The limits match the
        // download caps used for these files.
        if (sums.Length > MaxBytes || sig.Length > 4096)
            throw new InvalidDataException("SHA256SUMS is too large.");
        // With no keys, every release is refused rather than taken unsigned.
        if (keys.Count == 0)
            throw new InvalidDataException("This launcher trusts no release key yet, so it takes no release.");

        byte[] signature;
        // Trimming lets a .sig file end in a newline.
        try { signature = Convert.FromBase64String(sig.Trim()); }
        catch (FormatException e) { throw new InvalidDataException("SHA256SUMS.sig cannot be read.", e); }

        bool signed = false;
        // One key verifying is enough, and key order does not change the outcome.
        foreach (var key in keys)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key.Spki, out _);
            // Only a DER-sequence signature is accepted. A raw r||s signature does not verify.
            if (ecdsa.VerifyData(sums, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            { signed = true; break; }
        }
        if (signed is false)
            throw new InvalidDataException("The release's SHA256SUMS is not signed by a key this launcher trusts.");

        // The table is parsed only after the signature holds over these exact bytes.
        var list = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in Encoding.UTF8.GetString(sums).Split('\n'))
        {
            // Stripping '\r' lets CRLF files parse. Blank lines are skipped.
            string t = line.TrimEnd('\r');
            if (t is { Length: 0 }) continue;
            // The digest must be lowercase hex, followed by a space and then a space or '*'. A
            // name containing / or \ does not match.
            var m = Line.Match(t);
            // One bad line rejects the whole file.
            if (m.Success is false) throw new InvalidDataException("Not a SHA256SUMS line: " + t);
            // A repeated name is rejected even if both digests agree. Names compare ordinally, so
            // names differing only in case count as two files.
            if (list.TryAdd(m.Groups[2].Value, m.Groups[1].Value) is false)
                throw new InvalidDataException("SHA256SUMS names a file twice.");
        }
        return list;
    }

    /// <summary>A SHA256SUMS line: the digest, then the bare name.</summary>
    static readonly System.Text.RegularExpressions.Regex Line = new(
        "^([0-9a-f]{64}) [ *]([^/\\\\]+)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
