using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRATEVIA.Manifest;

/// <summary>
/// The release document the launcher and the client share (`releases/manifest.json`,
/// plus a detached `manifest.sig` over its exact bytes). It says what the published client
/// is, what it must be byte-for-byte, and where to download the patches that bring a stale
/// one up.
///
/// Two guarantees, kept deliberately different:
///  • <b>Enforced</b> — `launcher`, `exe`, `pdb` and `pack01` gate the play button.
///    A local file that violates one of those is replaced before the client computer is allowed
///    to start; this is the core "never play a modified client" rule.
///  • <b>Reported, not enforced</b> — `patches[].contents` and `files[]` are diagnostics.
///    The committed DATA/Pack02 can legitimately mix current and older resource rows,
///    so "the whole patch looks old" or "one file does not match this build" are
///    useful support facts but not a safe launch blocker.
/// </summary>
public sealed class UpdateManifest
{
    public const int CurrentSchema = 1;

    /// <summary>
    /// A document without a schema field keeps this default and is read as the current schema.
    /// </summary>
    public int    Schema      { get; set; } = CurrentSchema;
    public string GeneratedAt { get; set; } = "";
    public string Publisher   { get; set; } = "";
    /// <summary>short SHA-256 fingerprint of the publisher's public key — lets a client that pins the key spot a rotated one.</summary>
    public string KeyId       { get; set; } = "";

    /// <summary>monotonic, bumped on every `release` run — "the newest patch" is settled by this number, never by date</summary>
    public long Sequence { get; set; }

    /// <summary>version 0 = the client as shipped; nothing chains to it since nothing precedes it.
    /// <c>exeVersion</c> is the newest LOCAL Exe &lt;version&gt; suffix for the built-in patchLists.txt variant.</summary>
    public ClientState Client { get; set; } = new();

    public Artifact            Launcher { get; set; } = new();
    public Artifact            Exe      { get; set; } = new();
    public Artifact            Pdb      { get; set; } = new();
    public PackFingerprint     Pack01   { get; set; } = new();

    // Numeric cumulative patch numbers, e.g. [{version:0, patchLists:17}].
    public List<PatchEntry> Patches { get; set; } = new();

    /// <summary>Every client file the release carries. Reported as a diagnostic list, never used
    /// to rewrite the client on launch since committed patch data is already a version mixture.</summary>
    public List<FileEntry> Files { get; set; } = new();

    public EnforcePolicy Enforce { get; set; } = new();

    /// <summary>
    /// Where the game server is, as the URL encoded into the signed launch ticket. A release
    /// changes this on plain HTTPS hosting.
    /// </summary>
    public ServerEndpoint? Server { get; set; }

    /// <summary>
    /// These options produce the bytes that get signed, because CanonicalBytes goes through ToJson.
    /// Changing naming, indentation or null handling changes every signature. Reading is looser:
    /// any property case, comments and trailing commas are accepted.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        DictionaryKeyPolicy         = JsonNamingPolicy.CamelCase,
        WriteIndented               = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling         = JsonCommentHandling.Skip,
        AllowTrailingCommas         = true,
    };

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions);
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static UpdateManifest FromBytes(ReadOnlySpan<byte> utf8)
    {
        // A document that is the JSON literal null deserializes to null and is rejected here.
        var m = JsonSerializer.Deserialize<UpdateManifest>(utf8, JsonOptions)
                ?? throw new InvalidDataException("manifest is empty");
        // Only newer schemas are refused; any lower number, including 0 or a negative one, passes.
        if (m.Schema > CurrentSchema)
            throw new InvalidDataException($"manifest schema {m.Schema} is newer than this program understands ({CurrentSchema})");
        return m;
    }

    /// <summary>
    /// This only parses. The signature covers the published file's bytes, which this string need
    /// not reproduce.
    /// </summary>
    public static UpdateManifest FromJson(string json) => FromBytes(System.Text.Encoding.UTF8.GetBytes(json));

    /// <summary>Newest patch by version number, or null when there are none.</summary>
    public PatchEntry? LatestPatch => Patches.Count == 0 ? null : Patches.MaxBy(p => p.Version);

    /// <summary>
    /// Only the argument is normalized. Stored Path values are compared as they stand, so entries
    /// must already use forward slashes with no leading slash. For example, "\DATA\Pack01.hf" looks
    /// up "DATA/Pack01.hf". The first match wins.
    /// </summary>
    public FileEntry? File(string relativePath)
        => Files.FirstOrDefault(f => string.Equals(f.Path, PathUtil.Normalize(relativePath), StringComparison.OrdinalIgnoreCase));
}

public static class PathUtil
{
    /// <summary>BRATEVIA ships on Windows, where every path comparison in the tree is case-insensitive (<c>StringComparison.OrdinalIgnoreCase</c>) — so it is here too.</summary>
    public static string Normalize(string p) => p.Replace('\\', '/').TrimStart('/');
}

public sealed class ClientState
{
    /// <summary>the newest patch BOTH halves resolve (= what the folder genuinely is) — also where a version-0 client chains to</summary>
    public int Version { get; set; }
    /// <summary>the newest LOCAL <c>Exe &lt;version&gt;</c>; what <c>%EXEVERSION%</c> expands to in a downloaded pack's patchLists.txt</summary>
    public int ExeVersion { get; set; }
}

public sealed class Artifact
{
    public string File   { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>0 = unknown (e.g. an artifact produced by an older publisher)</summary>
    public long   Size   { get; set; }
    public int    Version { get; set; }
}

public sealed class PatchEntry
{
    public int    Version     { get; set; }
    public string File        { get; set; } = "";
    public string Sha256      { get; set; } = "";
    public long   Size        { get; set; }

    public string? Note { get; set; }

    /// <summary>Published BRATEVIA builds list <c>Pack03</c>, sometimes with <c>Import</c>.
    /// Informational only: do not treat an incompatible list as a dependency gate, because a
    /// full launch-data zip may coexist with older resource rows.</summary>
    public List<string> Contents { get; set; } = new();

    // ---- provenance ------------------------------------------------------
    //
    // Who published this patch, and when.
    public string PublishedAt { get; set; } = "";
    public string PublishedBy { get; set; } = "";
}

/// <summary>
/// A single client file the manifest fingerprints (…Exe.exe / …Exe.pdb — the only client bytes
/// patches ship; DATA/Pack01 ships only with the boot-critical migration patches).
/// </summary>
public sealed class FileEntry
{
    public string Path   { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long   Size   { get; set; }
}

/// <summary>
/// Both flags default to true, so a manifest without an enforce object keeps both on.
/// </summary>
public sealed class EnforcePolicy
{
    /// <summary>the play-button gate: launcher/Exe/PDB/Pack01 are exactly what the newest release built</summary>
    public bool Pack01 { get; set; } = true;
    /// <summary>log every non-matching committed file (diagnostic only; DATA/Pack02 can be mixed)</summary>
    public bool Files  { get; set; } = true;
}

/// <summary>Game server address fields published in `releases/manifest.json`.</summary>
public sealed class ServerEndpoint
{
    public string Host { get; set; } = "";
    public int    Port { get; set; }

    /// <summary>a human-readable problem with this value, or null when it is good to ship</summary>
    public string? Problem()
    {
        if (string.IsNullOrWhiteSpace(Host))
            return "host is empty";
        // printable ASCII, no scheme/path: this string lands in the game EXE's environment unvetted
        if (Host.Length > 253 || Host.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '.' && c != '-'))
            return $"host '{Host}' is not an IPv4 address or DNS name";
        // An omitted port stays 0 and is reported as out of range.
        return Port is < 1 or > 65535 ? $"port {Port} is out of range" : null;
    }

    /// <summary>
    /// Once Problem passes, the host holds no colon, so this "host:port" text splits unambiguously
    /// at it.
    /// </summary>
    public override string ToString() => $"{Host}:{Port}";
}
