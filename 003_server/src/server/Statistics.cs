/*
 * Holds one player's per-game record of role flags and playtime in seconds.
 */
namespace DraneZa.Server
{
    public class PlayerGameStats
    {
        public required string ClientUuid { get; set; }
        public bool WasCrew { get; set; }
        public bool WasImpostor { get; set; }
        public int PlaytimeSeconds { get; set; }
    }
}
