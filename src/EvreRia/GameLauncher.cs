using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRATEVIA.Manifest;

namespace EvreRia;

/// <summary>chooses which server the game connects to: the one the update manifest
/// advertises, else the last server remembered, else the built-in default, and starts
/// the game client against it.</summary>
internal static class GameLauncher
{
    /// <summary>the auth key passed to the game client as its first argument.</summary>
    private const string AuthToken = "DiMaOAuthKey.value";

    /// <summary>the name the launcher shows players in place of a bare IP address.</summary>
    public const string PublicHostName = "game-host.example";

    /// <summary>used only when neither the manifest nor a remembered server is available.</summary>
    public static readonly ServerEndpoint BuiltInServer = new() { Host = "203.0.113.10", Port = 7029 };

    /// <summary>an IPv4/IPv6 literal is shown as the public host name; any other host
    /// is shown verbatim.</summary>
    public static string DisplayName(ServerEndpoint server)
    {
        return IPAddress.TryParse(server.Host, out _) ? PublicHostName : server.Host;
    }

    /// <summary>prefer the manifest's advertised server, else the last known endpoint this
    /// client has stored, else the built-in default.</summary>
    public static (ServerEndpoint Server, string Source) PickServer(UpdateManifest? manifest, LocalVersionStore? versions)
    {
        var advertised = manifest?.Server;
        // An advertised server that reports a problem falls through to the remembered one.
        if (advertised is not null && advertised.Problem() is null) return (advertised, "manifest");

        var remembered = versions?.LastServer;
        if (remembered is not null) return (remembered, "last known");

        return (BuiltInServer, "built-in");
    }

    /// <summary>resolve to one IPv4 address, or explain why it is not usable.</summary>
    public static async Task<string> ResolveIPv4Async(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            if (literal.AddressFamily != AddressFamily.InterNetwork)
                throw new InvalidOperationException($"the game client only supports IPv4 ({host})");
            return literal.ToString();
        }

        IPAddress[] resolved;
        try
        {
            // Asking for InterNetwork keeps IPv6 results out of the list.
            resolved = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct);
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException($"could not resolve the game server '{host}': {ex.Message}");
        }

        // With several addresses the first one is used; none at all is an error.
        var address = resolved.FirstOrDefault()?.ToString()
            ?? throw new InvalidOperationException($"the game server '{host}' has no IPv4 address");
        return address;
    }

    /// <summary>asks the site's ticket endpoint for a one-time login ticket.</summary>
    public static async Task<string?> FetchTicketAsync(string siteBaseUrl, CancellationToken ct)
    {
        using var resp = await ManifestClient.Http.PostAsync(siteBaseUrl.TrimEnd('/') + "/api/launch-ticket", null, ct);
        // This is checked before EnsureSuccessStatusCode so that a 429 reaches the player as a
        // wait message rather than a generic HTTP error.
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("too many game starts from your address - wait a few minutes");
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var ticket = doc.RootElement.TryGetProperty("ticket", out var t) ? t.GetString() : null;
        // A ticket is accepted only at exactly 43 characters, each an ASCII letter, digit, '-' or
        // '_'. A missing or null "ticket" is rejected here too.
        if (ticket is null || ticket.Length != 43
            || ticket.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw new InvalidDataException("the server's answer is not a login ticket");

        return ticket;
    }

    /// <summary>start the game client and watch it until its window appears or the
    /// watch time runs out.</summary>
    public static async Task StartAsync(string gameRoot, ServerEndpoint server, string ticket,
        Action<string> status, TimeSpan watch, string exeRelative = "BRATEVIA.exe")
    {
        var exe = Path.Combine(gameRoot, exeRelative);
        var name = Path.GetFileName(exe);
        if (!File.Exists(exe))
            throw new FileNotFoundException($"{name} is missing from the game folder - press Repair.", exe);

        status($"Connecting to {DisplayName(server)}...");
        string address;
        // DNS gets its own 10-second limit. A timeout surfaces as a cancellation, since only
        // SocketException is rewrapped.
        using (var dnsCts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            address = await ResolveIPv4Async(server.Host, dnsCts.Token);

        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
        };
        // ArgumentList quotes each entry, so the client gets the arguments in this order and no
        // value splits on spaces.
        psi.ArgumentList.Add(AuthToken);
        psi.ArgumentList.Add("--ip");
        psi.ArgumentList.Add(address);     // already resolved: no second DNS race
        psi.ArgumentList.Add("--port");
        psi.ArgumentList.Add(server.Port.ToString());
        // A null or empty ticket leaves out the --ticket pair entirely.
        if (!string.IsNullOrEmpty(ticket))
        {
            psi.ArgumentList.Add("--ticket");
            psi.ArgumentList.Add(ticket);
        }

        status($"Starting the game ({DisplayName(server)})...");
        using var game = Process.Start(psi)
            ?? throw new InvalidOperationException($"Windows did not start {name}");

        // Running out of watch time without a window is not an error. A zero or negative watch
        // returns at once without checking the process.
        var deadline = DateTime.UtcNow + watch;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
            // The exit code prints as eight hex digits, so 1 shows as 0x00000001.
            if (game.HasExited)
                throw new InvalidOperationException(
                    $"{name} closed right after starting (exit code 0x{game.ExitCode:X8}). " +
                    "Try Repair; if it keeps happening tell the staff on Discord " +
                    "and include this code.");
            // Refresh discards the cached process data, so MainWindowHandle is read afresh on each
            // pass.
            game.Refresh();
            // the game window exists, so it is safe to step out
            if (game.MainWindowHandle != IntPtr.Zero) return;
        }
    }
}
