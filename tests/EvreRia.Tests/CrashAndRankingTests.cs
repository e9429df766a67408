using System.Text.Json;
using EvreRia.Arena.Services;

namespace EvreRia.Tests;

public sealed class CrashAndRankingTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// The portal folder is shared by all tests, so callers count reports first and look only at
    /// the new ones.
    /// </summary>
    private static string[] Reports() =>
        Directory.Exists(Path.Combine(Portal.Folder, "crash-reports")) ? Directory.GetFiles(Path.Combine(Portal.Folder, "crash-reports")) : [];

    [Fact]
    public async Task ACrashLogReachesTheSiteOnce()
    {
        var before = Reports().Length;
        // Of these four logs only the crashlog holding a CRASH TYPE line and one critical log are
        // expected in the report; the clean-exit log and the other critical log stay out.
        _tmp.Write("game/050726_143000_crashlog.txt", "CRASH TYPE: access violation"u8.ToArray());
        _tmp.Write("game/060726_101010_crashlog.txt", "a clean exit"u8.ToArray());
        _tmp.Write("game/log/CriticalLog_0507_143000_1.txt", "same session"u8.ToArray());
        _tmp.Write("game/log/CriticalLog_0705_143000_1.txt", "another session"u8.ToArray());
        var sent = _tmp["version/crash_reports_sent.txt"];
        Directory.CreateDirectory(_tmp["version"]);

        CrashReporter.Start(_tmp["game"], _tmp["version"], Portal.Site, "v7");
        // Polls up to 100 times at 100 ms until the sent list appears.
        for (int i = 0; i < 100 && !File.Exists(sent); i++) await Task.Delay(100);

        var report = JsonDocument.Parse(File.ReadAllText(Assert.Single(Reports()[before..]))).RootElement;
        Assert.Equal("v7", report.GetProperty("client_version").GetString());
        var names = report.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("name").GetString()!).Order().ToArray();
        Assert.Equal(["050726_143000_crashlog.txt", "CriticalLog_0507_143000_1.txt"], names);
        // The sent list keeps one line per reported file.
        Assert.Equal(2, File.ReadAllLines(sent).Length);

        // A second start finds both files already listed as sent and reports nothing new.
        CrashReporter.Start(_tmp["game"], _tmp["version"], Portal.Site, "v7");
        await Task.Delay(1500);
        Assert.Equal(before + 1, Reports().Length);
    }

    [Fact]
    public void TheRankingComesFromTheServedRankingFile()
    {
        Portal.Write("data/arena_ranking.json", """
            {"generatedUtc":"2026-12-01T00:00:00Z","seasons":[
              {"type":1,"start":"2026-12-07T00:00:00Z","end":"2026-12-14T00:00:00Z","entries":[{"rank":1,"player":"Agumon","points":900},{"rank":2,"player":null,"points":700}]},
              {"type":2,"start":"2026-12-01T00:00:00Z","end":"2027-01-01T00:00:00Z","entries":[{"rank":1,"player":"Gabumon","points":3000}]},
              {"type":3,"start":"2026-10-01T00:00:00Z","entries":[]}]}
            """u8.ToArray());
        var service = new ArenaRankingService(Portal.Site + "data/arena_ranking.json");

        var weekly = service.GetRanking(1);
        // A null player name comes back as an empty string.
        Assert.Equal([(1, "Agumon", 900), (2, "", 700)], weekly.Select(e => (e.Rank, e.Player, e.Points)));
        Assert.Equal("Gabumon", Assert.Single(service.GetRanking(2)).Player);
        Assert.Empty(service.GetRanking(3));
        Assert.Equal(new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc), service.GetSeasonDates(2)!.Value.End.ToUniversalTime());
        // A season without an end date gives no dates.
        Assert.Null(service.GetSeasonDates(3));

        // A missing ranking file gives empty rankings and no dates instead of an exception.
        var none = new ArenaRankingService(Portal.Site + "data/no_ranking.json");
        Assert.Empty(none.GetRanking(1));
        Assert.Null(none.GetSeasonDates(1));
    }
}
