using BRATEVIA.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreRia.Tests;

/// <summary>One stand-in site and update host for the whole run; the tests share its folder, one at a time.</summary>
public static class Portal
{
    public static readonly ManifestSigning.KeyPair Key = ManifestSigning.GenerateKeyPair();

    private static readonly Lazy<PortalStandIn> Instance = new(() =>
    {
        var folder = Directory.CreateTempSubdirectory("portal-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(folder, true); } catch (IOException) { } };
        return PortalStandIn.StartAsync(folder).GetAwaiter().GetResult();
    });

    public static string Site => Instance.Value.BaseUrl;
    public static string Folder => Instance.Value.Folder;
    /// <summary>The update base the launcher is built with (ManifestClient.Bases).</summary>
    public static string Updates => Site + "updates/";

    public static string Write(string rel, byte[] data)
    {
        var p = Path.Combine(Folder, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
        return p;
    }

    /// <summary>A port nothing listens on.</summary>
    public static string ClosedSite()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>A stand-in program (the game client, the archive tool): a shell script that records its arguments, one a line.</summary>
    public static string Script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }
}
