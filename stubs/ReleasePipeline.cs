// Stand-in for the release pipeline, which is not part of this project: it publishes a folder as
// a channel the way the launcher downloads it (chunks, manifest.json, manifest.sig).
using System.Text.Json;
using BRATEVIA.Manifest;
using ZstdSharp;

namespace BRATEVIA.Stubs;

public static class ReleasePipeline
{
    /// <summary>
    /// Cuts every file under <paramref name="sourceFolder"/> with ContentChunker, writes each
    /// distinct chunk zstd-compressed at its ChunkUrl under <paramref name="channelFolder"/>, then
    /// the manifest and a manifest.sig over exactly its bytes, signed with <paramref name="key"/>.
    /// </summary>
    public static ChannelManifest Publish(string sourceFolder, string channelFolder, string channel, long sequence,
                                          string version, string exe, ManifestSigning.KeyPair key)
    {
        var m = new ChannelManifest { Channel = channel, Sequence = sequence, Version = version, Exe = exe, KeyId = key.KeyId };
        using var compressor = new Compressor();
        foreach (var path in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var cut = ContentChunker.CutFile(path, null, default);
            var file = new ChannelFile { Path = Path.GetRelativePath(sourceFolder, path).Replace('\\', '/'), Size = cut.Size, Sha256 = cut.Sha256 };
            using var fs = File.OpenRead(path);
            foreach (var span in cut.Chunks)
            {
                var raw = new byte[span.Size];
                fs.Position = span.Offset;
                fs.ReadExactly(raw);
                var stored = compressor.Wrap(raw).ToArray();
                var c = new ChunkRef { H = span.Sha256, S = span.Size, StoredSize = stored.Length };
                var at = Path.Combine(channelFolder, m.ChunkUrl(c));
                Directory.CreateDirectory(Path.GetDirectoryName(at)!);
                File.WriteAllBytes(at, stored);
                file.Chunks.Add(c);
            }
            m.Files.Add(file);
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(m, ChannelManifest.JsonOptions);
        File.WriteAllBytes(Path.Combine(channelFolder, ManifestSigning.ManifestFileName), bytes);
        File.WriteAllText(Path.Combine(channelFolder, ManifestSigning.SignatureFileName), ManifestSigning.Sign(bytes, key.PrivateKeyPem));
        return m;
    }
}
