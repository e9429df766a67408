/*
 * Reads arena standings and season dates from a JSON document at the URL given to the constructor.
 * GetRanking and GetSeasonDates both go through GetSeason, which takes the first season of the
 * requested type from the document returned by GetDocument. GetDocument downloads and deserializes
 * the whole document and keeps it for 60 seconds on this instance. Download or parse failures
 * become null, which callers turn into an empty list or no dates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using EvreRia.Arena.Models;

namespace EvreRia.Arena.Services
{
    public class ArenaRankingService
    {
        private readonly string _rankingUrl;

        public ArenaRankingService(string rankingUrl)
        {
            _rankingUrl = rankingUrl;
        }
        
        /// <summary>
        /// Entries are copied in document order with no sorting by rank. The result is never null
        /// and is empty when the season or its entries are absent.
        /// </summary>
        public List<ArenaRankingEntry> GetRanking(int rankingType)
        {
            var entries = new List<ArenaRankingEntry>();

            var season = GetSeason(rankingType);
            if (season?.entries == null)
                return entries;

            foreach (var e in season.entries)
            {
                entries.Add(new ArenaRankingEntry
                {
                    Rank = e.rank,
                    Player = e.player ?? string.Empty,
                    Points = e.points
                });
            }

            return entries;
        }

        // The season's start and end dates, read from the same ranking.json the
        // podium comes from. Null when nothing is published; the caller shows
        // nothing rather than wrong dates.
        public (System.DateTime Start, System.DateTime End)? GetSeasonDates(int type)
        {
            var season = GetSeason(type);
            // Both dates must be present. If only one is set, the result is null.
            return season?.start == null || season?.end == null ? null : (season.start.Value, season.end.Value);
        }

        private SeasonDto GetSeason(int type)
        {
            var doc = GetDocument();
            // If several seasons share a type, the first one wins. If none match, the result is
            // null.
            return doc?.seasons?.FirstOrDefault(s => s.type == type);
        }

        // 60 s cache: one download serves every season lookup in that time.
        // A missing file is just an empty podium.
        private static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient(DnsFallback.CreateHandler()) { Timeout = System.TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Matching ignores case, so "Rank" or "rank" in the JSON both bind to the lowercase DTO
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static readonly System.TimeSpan CacheTtl = System.TimeSpan.FromSeconds(60);

        private RankingDocument _cache;
        private readonly object _sync = new object();
        private System.DateTime _cacheTimeUtc = System.DateTime.MinValue;

        private RankingDocument GetDocument()
        {
            // The lock covers only the cache fields. Concurrent callers with a stale cache each
            // download, and the later write wins.
            lock (_sync)
            {
                // The comparison is strict. A document cached at t is reused at t+59 s and fetched
                // again at t+60 s.
                if (_cache != null && System.DateTime.UtcNow - _cacheTimeUtc < CacheTtl)
                    return _cache;
            }

            try
            {
                // This blocks the calling thread until the body arrives or the 5-second timeout
                // ends.
                var json = _http.GetStringAsync(_rankingUrl).GetAwaiter().GetResult();
                var doc = JsonSerializer.Deserialize<RankingDocument>(json, _jsonOptions);
                // A body of JSON null stores a null document, and the null check above then forces
                // a new download on the next call.
                lock (_sync) { _cache = doc; _cacheTimeUtc = System.DateTime.UtcNow; }
                return doc;
            }
            catch
            {
                // A failure leaves the cache untouched. The older document is not returned, and
                // the next call tries again.
                return null;
            }
        }

        // Read side of the server's ranking.json; undeclared members ignored.
        private sealed class RankingDocument
        {
            public System.DateTime generatedUtc { get; set; }
            public List<SeasonDto> seasons { get; set; }
        }

        private sealed class SeasonDto
        {
            public int type { get; set; }
            // The period being counted
            public System.DateTime? start { get; set; }
            public System.DateTime? end { get; set; }
            public List<EntryDto> entries { get; set; }
        }

        private sealed class EntryDto
        {
            public int rank { get; set; }
            public string player { get; set; }
            public int points { get; set; }
        }
    }
}
