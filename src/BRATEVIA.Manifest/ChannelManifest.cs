using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRATEVIA.Manifest;

/// <summary>
/// The signed manifest of one channel (<c>&lt;base&gt;/&lt;channel&gt;/manifest.json</c> with a
/// detached <c>manifest.sig</c> over its exact bytes): every file of the channel, cut into
/// content-defined chunks, each stored zstd-compressed at <see cref="ChunkUrl"/>.
/// </summary>
public sealed class ChannelManifest
{
    public string Channel  { get; set; } = "";
    /// <summary>monotonic per channel; the launcher refuses one older than it accepted last</summary>
    public long   Sequence { get; set; }
    public string Version  { get; set; } = "";
    /// <summary>short SHA-256 fingerprint of the publisher's public key, as in UpdateManifest</summary>
    public string KeyId    { get; set; } = "";
    /// <summary>the launch path inside the channel folder, forward slashes</summary>
    public string Exe      { get; set; } = "";
    public List<ChannelFile> Files { get; set; } = new();

    /// <summary>Bytes the channel takes on disk once installed.</summary>
    [JsonIgnore]
    public long TotalSize => Files.Sum(f => f.Size);

    /// <summary>Signed bytes and the state file use the update manifest's settings.</summary>
    public static readonly JsonSerializerOptions JsonOptions = UpdateManifest.JsonOptions;

    /// <summary>Where a stored chunk lies, relative to the channel's base: chunks/ab/abcdef….</summary>
    public string ChunkUrl(ChunkRef c) => $"chunks/{c.H[..2]}/{c.H}";

    /// <summary>
    /// The signature is checked over the exact bytes before anything is parsed; the keyId is
    /// checked as <see cref="ManifestSigning.LoadVerified"/> does. Empty or unreadable JSON and a
    /// manifest of another channel are refused.
    /// </summary>
    public static ChannelManifest LoadVerified(byte[] bytes, string signatureBase64, string publicKeyPem, string channel)
    {
        if (!ManifestSigning.Verify(bytes, signatureBase64, publicKeyPem))
            throw new CryptographicException($"the {channel} manifest signature does not verify (not signed with the BRATEVIA publishing key)");
        ChannelManifest? m;
        try { m = JsonSerializer.Deserialize<ChannelManifest>(bytes, JsonOptions); }
        catch (JsonException e) { throw new InvalidDataException($"the {channel} manifest is unreadable: {e.Message}", e); }
        if (m == null) throw new InvalidDataException($"the {channel} manifest is empty");
        var kid = ManifestSigning.KeyIdOf(publicKeyPem);
        // As for the update manifest, an empty keyId is accepted on the signature alone.
        if (!string.IsNullOrEmpty(m.KeyId) && !Hashing.HexEquals(m.KeyId, kid))
            throw new CryptographicException($"the {channel} manifest keyId {m.KeyId} does not match the embedded key {kid}");
        if (!string.Equals(m.Channel, channel, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"the manifest is for channel '{m.Channel}', not '{channel}'");
        return m;
    }
}

/// <summary>One file of a channel: its path (forward slashes), size, hash and chunks in order.</summary>
public sealed class ChannelFile
{
    public string Path   { get; set; } = "";
    public long   Size   { get; set; }
    public string Sha256 { get; set; } = "";
    public List<ChunkRef> Chunks { get; set; } = new();
}

/// <summary>A chunk as the manifest lists it: H is the SHA-256 hex of the raw bytes, S their
/// size, StoredSize the size of the compressed blob on the server.</summary>
public sealed class ChunkRef
{
    public string H { get; set; } = "";
    public int    S { get; set; }
    public long   StoredSize { get; set; }
}

/// <summary>What a channel folder holds, as <see cref="ChannelInstaller"/> last recorded it
/// (<c>.bratevia/state.json</c>).</summary>
public sealed class ChannelInstallState
{
    public string  Channel  { get; set; } = "";
    public long    Sequence { get; set; }
    public string  Version  { get; set; } = "";
    /// <summary>null until an install has finished</summary>
    public string? Exe      { get; set; }
    public List<InstalledFile> Files { get; set; } = new();
}

/// <summary>One installed file; WriteTicks is its last write time (UTC ticks) when it was recorded.</summary>
public sealed class InstalledFile
{
    public string Path   { get; set; } = "";
    public long   Size   { get; set; }
    public string Sha256 { get; set; } = "";
    public long   WriteTicks { get; set; }
}

/// <summary>What one <see cref="ChannelInstaller.InstallAsync"/> did.</summary>
public sealed record ChannelInstallReport(int FilesBuilt, int FilesKept, int FilesRemoved, long BytesDownloaded, long BytesReused, TimeSpan Took);
