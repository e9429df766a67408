namespace EvreRia.Tests;

public sealed class GameLauncherTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void PickServerPrefersTheManifestThenTheRememberedServer()
    {
        var versions = new LocalVersionStore(_tmp["version"]);
        var manifest = new UpdateManifest { Server = new ServerEndpoint { Host = "game-host.example", Port = 7029 } };
        // A valid manifest server wins; with no manifest and nothing remembered, the built-in
        // server is used.
        Assert.Equal("manifest", GameLauncher.PickServer(manifest, versions).Source);
        Assert.Equal((GameLauncher.BuiltInServer, "built-in"), GameLauncher.PickServer(null, versions));

        versions.LastServer = new ServerEndpoint { Host = "127.0.0.1", Port = 7030 };
        // Port 0 makes the manifest's server unusable, so the remembered one takes over.
        manifest.Server.Port = 0;
        var (server, source) = GameLauncher.PickServer(manifest, versions);
        Assert.Equal(("127.0.0.1:7030", "last known"), (server.ToString(), source));
    }

    [Fact]
    public async Task TheGameStartsWithATicketFromTheSite()
    {
        var ticket = await GameLauncher.FetchTicketAsync(Portal.Site, default);
        // The ticket is 43 characters from the URL-safe base64 alphabet, and each fetch issues a
        // new one.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", ticket);
        Assert.NotEqual(ticket, await GameLauncher.FetchTicketAsync(Portal.Site, default));

        // The script writes its arguments, one per line, beside itself, then sleeps 3 s, outliving
        // the 1 s wait given to StartAsync.
        Portal.Script(_tmp["game/BRATEVIAUnity/BRATEVIAUnity.exe"], "printf '%s\\n' \"$@\" > \"$0.args\"\nsleep 3");
        var lines = new List<string>();
        await GameLauncher.StartAsync(_tmp["game"], new ServerEndpoint { Host = "127.0.0.1", Port = 7029 }, ticket!,
            lines.Add, TimeSpan.FromSeconds(1), Path.Combine("BRATEVIAUnity", "BRATEVIAUnity.exe"));

        // DiMaOAuthKey.value comes first, then the ip, port and ticket flags.
        Assert.Equal(["DiMaOAuthKey.value", "--ip", "127.0.0.1", "--port", "7029", "--ticket", ticket!],
                     File.ReadAllLines(_tmp["game/BRATEVIAUnity/BRATEVIAUnity.exe.args"]));
        Assert.Contains("Starting the game (game-host.example)...", lines);
    }

    [Fact]
    public async Task AMissingOrCrashingGameIsReported()
    {
        var server = new ServerEndpoint { Host = "127.0.0.1", Port = 7029 };
        // With no exe at the default path under the game folder, StartAsync throws
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => GameLauncher.StartAsync(_tmp.Root, server, "", _ => { }, TimeSpan.FromSeconds(3)));

        Portal.Script(_tmp["BRATEVIA.exe"], "exit 1");
        // An early exit with code 1 becomes an error showing the code as 0x plus eight hex digits.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => GameLauncher.StartAsync(_tmp.Root, server, "", _ => { }, TimeSpan.FromSeconds(5)));
        Assert.Contains("0x00000001", e.Message);
    }
}
