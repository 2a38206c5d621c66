/*
 * Keeps cumulative per-player statistics in a SQLite table named player_stats through one
 * connection, and maps its rows into PlayerStats objects. Each public method checks _connection
 * first and, when it is null, does nothing or returns null or an empty list. EnsurePlayerExists
 * creates or refreshes a row. The increment methods and RecordGameEnd are plain UPDATEs keyed on
 * client_uuid, so they only count for players whose row already exists; EnsurePlayerExists has to
 * run for a player first. Both readers take the same eighteen columns in the same order.
 */
using Microsoft.Data.Sqlite;

namespace DraneZa.Server;

/// <summary>
/// Statistics persistence for tracking player performance across games.
/// </summary>
public class StatsDb : IDisposable
{
    private readonly SqliteConnection? _connection;

    /// <summary>
    /// Looks the row up with a COUNT, then inserts or updates in a separate statement, with no
    /// transaction joining the two. On the first call for a uuid, first_seen_utc and last_seen_utc
    /// get the same timestamp. Later calls keep first_seen_utc and overwrite display_name and
    /// last_seen_utc with the values passed in.
    /// </summary>
    public void EnsurePlayerExists(string clientUuid, string displayName)
    {
        if (_connection == null) return;

        using var checkCmd = _connection.CreateCommand();
        checkCmd.CommandText = "SELECT COUNT(*) FROM player_stats WHERE client_uuid = @uuid";
        checkCmd.Parameters.AddWithValue("@uuid", clientUuid);
        
        // COUNT(*) comes back boxed as a 64-bit integer, so Convert.ToInt32 is used; a direct
        // unboxing cast to int would throw.
        var count = Convert.ToInt32(checkCmd.ExecuteScalar());
        
        if (count == 0)
        {
            using var insertCmd = _connection.CreateCommand();
            insertCmd.CommandText = @"
                INSERT INTO player_stats (
                    client_uuid, display_name, first_seen_utc, last_seen_utc
                ) VALUES (
                    @uuid, @name, @now, @now
                )";
            insertCmd.Parameters.AddWithValue("@uuid", clientUuid);
            insertCmd.Parameters.AddWithValue("@name", displayName);
            // The round-trip "O" format writes an ISO 8601 UTC string, so timestamps are stored as
            // text and read back with GetString.
            insertCmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            insertCmd.ExecuteNonQuery();
        }
        else
        {
            // Update last seen and display name
            using var updateCmd = _connection.CreateCommand();
            updateCmd.CommandText = @"
                UPDATE player_stats 
                SET display_name = @name, last_seen_utc = @now
                WHERE client_uuid = @uuid";
            updateCmd.Parameters.AddWithValue("@uuid", clientUuid);
            updateCmd.Parameters.AddWithValue("@name", displayName);
            updateCmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            updateCmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns null both when there is no connection and when no row matches, so callers cannot
    /// tell the two apart from the result.
    /// </summary>
    public PlayerStats? GetPlayerStats(string clientUuid)
    {
        if (_connection == null) return null;

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"
            SELECT client_uuid, display_name, total_games, games_as_crew, games_as_impostor,
                   crew_wins, impostor_wins, total_kills, total_deaths, tasks_completed,
                   bodies_reported, emergency_meetings_called, times_voted_out, successful_votes,
                   total_playtime_seconds, cheat_incidents, last_seen_utc, created_at_utc
            FROM player_stats
            WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;

        // Columns are read by ordinal, so indices 0 to 17 must stay in step with the SELECT list.
        // GetString and GetInt32 throw on a NULL value, so every selected column is expected to be
        // filled.
        return new PlayerStats
        {
            ClientUuid = reader.GetString(0),
            DisplayName = reader.GetString(1),
            TotalGames = reader.GetInt32(2),
            GamesAsCrew = reader.GetInt32(3),
            GamesAsImpostor = reader.GetInt32(4),
            CrewWins = reader.GetInt32(5),
            ImpostorWins = reader.GetInt32(6),
            TotalKills = reader.GetInt32(7),
            TotalDeaths = reader.GetInt32(8),
            TasksCompleted = reader.GetInt32(9),
            BodiesReported = reader.GetInt32(10),
            EmergencyMeetingsCalled = reader.GetInt32(11),
            TimesVotedOut = reader.GetInt32(12),
            SuccessfulVotes = reader.GetInt32(13),
            TotalPlaytimeSeconds = reader.GetInt32(14),
            CheatIncidents = reader.GetInt32(15),
            LastSeenUtc = reader.GetString(16),
            CreatedAtUtc = reader.GetString(17)
        };
    }

    /// <summary>
    /// Maps sortBy, ignoring case, to one of four fixed ORDER BY expressions, with any unknown key
    /// falling back to total wins. For example, "Kills" becomes "kills" and sorts by total_kills.
    /// At most limit rows come back, highest first. sortBy must not be null, because ToLower is
    /// called on it. Rows with equal sort values come back in no stated order.
    /// </summary>
    public List<PlayerStats> GetLeaderboard(string sortBy, int limit = 100)
    {
        if (_connection == null) return new List<PlayerStats>();

        var orderByClause = sortBy.ToLower() switch
        {
            "wins" => "crew_wins + impostor_wins",
            "kills" => "total_kills",
            "tasks" => "tasks_completed",
            "games" => "total_games",
            _ => "crew_wins + impostor_wins"
        };

        using var cmd = _connection.CreateCommand();
        // Only orderByClause is interpolated, and it is always one of the switch's literal
        // strings; the row limit goes in as a bound parameter.
        cmd.CommandText = $@"
            SELECT client_uuid, display_name, total_games, games_as_crew, games_as_impostor,
                   crew_wins, impostor_wins, total_kills, total_deaths, tasks_completed,
                   bodies_reported, emergency_meetings_called, times_voted_out, successful_votes,
                   total_playtime_seconds, cheat_incidents, last_seen_utc, created_at_utc
            FROM player_stats
            ORDER BY {orderByClause} DESC
            LIMIT @limit";
        cmd.Parameters.AddWithValue("@limit", limit);

        var results = new List<PlayerStats>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new PlayerStats
            {
                ClientUuid = reader.GetString(0),
                DisplayName = reader.GetString(1),
                TotalGames = reader.GetInt32(2),
                GamesAsCrew = reader.GetInt32(3),
                GamesAsImpostor = reader.GetInt32(4),
                CrewWins = reader.GetInt32(5),
                ImpostorWins = reader.GetInt32(6),
                TotalKills = reader.GetInt32(7),
                TotalDeaths = reader.GetInt32(8),
                TasksCompleted = reader.GetInt32(9),
                BodiesReported = reader.GetInt32(10),
                EmergencyMeetingsCalled = reader.GetInt32(11),
                TimesVotedOut = reader.GetInt32(12),
                SuccessfulVotes = reader.GetInt32(13),
                TotalPlaytimeSeconds = reader.GetInt32(14),
                CheatIncidents = reader.GetInt32(15),
                LastSeenUtc = reader.GetString(16),
                CreatedAtUtc = reader.GetString(17)
            });
        }

        return results;
    }

    /// <summary>
    /// Adds one to a single counter with one UPDATE. If no row exists for the uuid, zero rows
    /// change and no error is raised, because ExecuteNonQuery's affected-row count is ignored.
    /// </summary>
    public void IncrementKills(string clientUuid)
    {
        if (_connection == null) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE player_stats SET total_kills = total_kills + 1 WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);
        cmd.ExecuteNonQuery();
    }

    public void IncrementDeaths(string clientUuid)
    {
        if (_connection == null) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE player_stats SET total_deaths = total_deaths + 1 WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);
        cmd.ExecuteNonQuery();
    }

    public void IncrementTasksCompleted(string clientUuid)
    {
        if (_connection == null) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE player_stats SET tasks_completed = tasks_completed + 1 WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);
        cmd.ExecuteNonQuery();
    }

    public void IncrementBodiesReported(string clientUuid)
    {
        if (_connection == null) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE player_stats SET bodies_reported = bodies_reported + 1 WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);
        cmd.ExecuteNonQuery();
    }

    public void IncrementEmergencyMeetings(string clientUuid)
    {
        if (_connection == null) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE player_stats SET emergency_meetings_called = emergency_meetings_called + 1 WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);
        cmd.ExecuteNonQuery();
    }

    public void IncrementTimesVotedOut(string clientUuid)
    {
        if (_connection == null) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE player_stats SET times_voted_out = times_voted_out + 1 WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);
        cmd.ExecuteNonQuery();
    }

    public void IncrementSuccessfulVotes(string clientUuid)
    {
        if (_connection == null) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE player_stats SET successful_votes = successful_votes + 1 WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);
        cmd.ExecuteNonQuery();
    }

    public void IncrementCheatIncidents(string clientUuid)
    {
        if (_connection == null) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE player_stats SET cheat_incidents = cheat_incidents + 1 WHERE client_uuid = @uuid";
        cmd.Parameters.AddWithValue("@uuid", clientUuid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs one UPDATE per player with no enclosing transaction. An exception partway through
    /// leaves earlier players updated and the rest untouched. Every listed player gets total_games
    /// plus one and their playtime added, whatever their role flags.
    /// </summary>
    public void RecordGameEnd(GameEndStats stats)
    {
        if (_connection == null) return;

        foreach (var player in stats.Players)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                UPDATE player_stats SET
                    total_games = total_games + 1,
                    games_as_crew = games_as_crew + @crew,
                    games_as_impostor = games_as_impostor + @impostor,
                    crew_wins = crew_wins + @crewWin,
                    impostor_wins = impostor_wins + @impostorWin,
                    total_playtime_seconds = total_playtime_seconds + @playtime
                WHERE client_uuid = @uuid";
            
            cmd.Parameters.AddWithValue("@uuid", player.ClientUuid);
            cmd.Parameters.AddWithValue("@crew", player.WasCrew ? 1 : 0);
            cmd.Parameters.AddWithValue("@impostor", player.WasImpostor ? 1 : 0);
            // && binds tighter than ?:, so this reads (CrewWon && WasCrew) ? 1 : 0. With CrewWon
            // true, a crew player gets crewWin 1 and an impostor gets 0 for both wins. With
            // CrewWon false, the impostor gets impostorWin 1 instead.
            cmd.Parameters.AddWithValue("@crewWin", stats.CrewWon && player.WasCrew ? 1 : 0);
            cmd.Parameters.AddWithValue("@impostorWin", !stats.CrewWon && player.WasImpostor ? 1 : 0);
            cmd.Parameters.AddWithValue("@playtime", player.PlaytimeSeconds);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Null-conditional, so disposing an instance with no connection does nothing.
    /// </summary>
    public void Dispose()
    {
        _connection?.Dispose();
    }
}

/// <summary>
/// Row shape returned by GetPlayerStats and GetLeaderboard. The stored fields mirror player_stats
/// columns, and the rates below are computed on each read, not stored.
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
    
    // Computed properties
    public double CrewWinRate => GamesAsCrew > 0 ? (double)CrewWins / GamesAsCrew : 0.0;
    /// <summary>
    /// Both win rates return 0.0 for a role never played instead of dividing by zero; 3 crew wins
    /// in 4 crew games gives 0.75.
    /// </summary>
    public double ImpostorWinRate => GamesAsImpostor > 0 ? (double)ImpostorWins / GamesAsImpostor : 0.0;
    /// <summary>
    /// With no deaths, this falls back to the raw kill count: 5 kills and 0 deaths gives 5.0, while
    /// 6 kills and 3 deaths gives 2.0.
    /// </summary>
    public double KillDeathRatio => TotalDeaths > 0 ? (double)TotalKills / TotalDeaths : TotalKills;
    /// <summary>
    /// 10 tasks over 4 games gives 2.5; zero games gives 0.0.
    /// </summary>
    public double AverageTasksPerGame => TotalGames > 0 ? (double)TasksCompleted / TotalGames : 0.0;
}

/// <summary>
/// Input to RecordGameEnd, where CrewWon decides which role flag earns a win for each player in the
/// list.
/// </summary>
public class GameEndStats
{
    public bool CrewWon { get; set; }
    public List<PlayerGameStats> Players { get; set; } = new();
}

public class PlayerGameStats
{
    public required string ClientUuid { get; set; }
    /// <summary>
    /// WasCrew and WasImpostor are independent. A player with both false counts as a game played
    /// with no role or win, and one with both true counts under both roles.
    /// </summary>
    public bool WasCrew { get; set; }
    public bool WasImpostor { get; set; }
    public int PlaytimeSeconds { get; set; }
}
