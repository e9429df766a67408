/*
 * One ranking row that ArenaRankingService fills from each downloaded entry.
 */
namespace EvreRia.Arena.Models
{
    public class ArenaRankingEntry
    {
        public int Rank { get; set; }
        public string Player { get; set; }
        public int Points { get; set; }
    }
}
