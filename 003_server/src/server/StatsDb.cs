/*
 * Declares plain data types for per-player statistics and per-game results; PlayerStats stores raw
 * counters and computes its rates, ratio and average on each read, so they always match the
 * counters.
 */
namespace DraneZa.Server;


/// <summary>
/// Database for persistent player statistics and leaderboards.
/// </summary>
public class StatsDb
{
}

/// <summary>
/// Player statistics data.
/// </summary>
public class PlayerStats
{
    public required string ClientUuid { get; set; }
    public string? DisplayName { get; set; }
    public int TotalGames { get; set; }
    public int GamesAsCrew { get; set; }
    public int GamesAsImpostor { get; set; }
    public int CrewWins { get; set; }
    public int ImpostorWins { get; set; }
    public int TotalKills { get; set; }
    public int TotalDeaths { get; set; }
    public int TasksCompleted { get; set; }
    public int BodiesReported { get; set; }
    public int EmergencyMeetingsCalled { get; set; }
    public int TimesVotedOut { get; set; }
    public int SuccessfulVotes { get; set; }
    public int TotalPlaytimeSeconds { get; set; }
    public int CheatIncidents { get; set; }
    public string? LastSeenUtc { get; set; }
    public string? CreatedAtUtc { get; set; }

    /// <summary>
    /// A percentage guarded against zero games: 3 crew wins in 4 crew games gives 75.0, and no crew
    /// games gives 0.0 instead of dividing by zero.
    /// </summary>
    public double CrewWinRate => GamesAsCrew > 0 ? (double)CrewWins / GamesAsCrew * 100.0 : 0.0;
    public double ImpostorWinRate => GamesAsImpostor > 0 ? (double)ImpostorWins / GamesAsImpostor * 100.0 : 0.0;
    /// <summary>
    /// With no deaths the ratio falls back to the raw kill count, so 5 kills and 0 deaths gives
    /// 5.0, while 6 kills and 3 deaths gives 2.0.
    /// </summary>
    public double KillDeathRatio => TotalDeaths > 0 ? (double)TotalKills / TotalDeaths : TotalKills;
    public double AverageTasksPerGame => TotalGames > 0 ? (double)TasksCompleted / TotalGames : 0.0;
}

/// <summary>
/// Statistics for a completed game.
/// </summary>
public class GameEndStats
{
    public bool CrewWon { get; set; }
    public List<PlayerGameStats> Players { get; set; } = new();
}
