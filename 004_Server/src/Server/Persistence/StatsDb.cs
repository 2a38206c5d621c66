// ============================================================================
// Server/Persistence/StatsDb.cs
// Databáze statistik hráčů (SQLite)
// ============================================================================
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Statistiky hráče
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
    /// Win rate jako crew (0.0 - 1.0)
    /// </summary>
    public double CrewWinRate => GamesAsCrew > 0 ? (double)CrewWins / GamesAsCrew : 0;
    
    /// <summary>
    /// Win rate jako impostor (0.0 - 1.0)
    /// </summary>
    public double ImpostorWinRate => GamesAsImpostor > 0 ? (double)ImpostorWins / GamesAsImpostor : 0;
    
    /// <summary>
    /// K/D ratio
    /// </summary>
    public double KillDeathRatio => TotalDeaths > 0 ? (double)TotalKills / TotalDeaths : TotalKills;
    
    /// <summary>
    /// Průměrný počet úkolů na hru
    /// </summary>
    public double AverageTasksPerGame => TotalGames > 0 ? (double)TasksCompleted / TotalGames : 0;
}

/// <summary>
/// Persistentní databáze statistik pomocí SQLite
/// </summary>
public class StatsDb : IDisposable
{
    /// <summary>
    /// A single connection is opened in the constructor and shared by every method for the lifetime
    /// of the object, until Dispose closes it.
    /// </summary>
    private readonly SqliteConnection _connection;
    private readonly ILogger<StatsDb> _logger;
    /// <summary>
    /// Every public method takes this lock before using the shared connection, so commands never
    /// overlap on it. InitializeSchema runs inside the constructor, before the instance can be
    /// shared, so it does not take the lock.
    /// </summary>
    private readonly object _lock = new();

    public StatsDb(string dbPath, ILogger<StatsDb> logger)
    {
        _logger = logger;

        // Path.GetDirectoryName returns null or empty for a bare file name such as "stats.db", and
        // then no directory is created and the file is resolved against the working directory.
        // Directory.CreateDirectory does nothing when the folder already exists.
        string? dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _connection = new SqliteConnection($"Data Source={dbPath}");
        // With the default Microsoft.Data.Sqlite open mode, the database file is created if it
        // does not exist yet.
        _connection.Open();

        // The table must exist before any other method runs its statements against it.
        InitializeSchema();
    }

    private void InitializeSchema()
    {
        // The IF NOT EXISTS clauses make this safe to repeat on every start. An existing table is
        // left as it is, so a column added to this text would not reach an older database file.
        // All counters default to 0, so a row inserted by EnsurePlayerExists with only four
        // columns starts with every counter at zero. The descending indexes cover three of the
        // leaderboard sort columns.
        string sql = @"
            CREATE TABLE IF NOT EXISTS player_stats (
                client_uuid TEXT PRIMARY KEY,
                display_name TEXT,
                total_games INTEGER DEFAULT 0,
                games_as_crew INTEGER DEFAULT 0,
                games_as_impostor INTEGER DEFAULT 0,
                crew_wins INTEGER DEFAULT 0,
                impostor_wins INTEGER DEFAULT 0,
                total_kills INTEGER DEFAULT 0,
                total_deaths INTEGER DEFAULT 0,
                tasks_completed INTEGER DEFAULT 0,
                bodies_reported INTEGER DEFAULT 0,
                emergency_meetings_called INTEGER DEFAULT 0,
                times_voted_out INTEGER DEFAULT 0,
                successful_votes INTEGER DEFAULT 0,
                total_playtime_seconds INTEGER DEFAULT 0,
                cheat_incidents INTEGER DEFAULT 0,
                last_seen_utc TEXT,
                created_at_utc TEXT
            );
            
            CREATE INDEX IF NOT EXISTS idx_crew_wins ON player_stats(crew_wins DESC);
            CREATE INDEX IF NOT EXISTS idx_impostor_wins ON player_stats(impostor_wins DESC);
            CREATE INDEX IF NOT EXISTS idx_total_games ON player_stats(total_games DESC);
        ";

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // A single ExecuteNonQuery runs the whole batch: the table first, then the three indexes.
        cmd.ExecuteNonQuery();

        _logger.LogInformation("StatsDb inicializována");
    }

    /// <summary>
    /// Ujistí se, že hráč existuje v databázi
    /// </summary>
    public void EnsurePlayerExists(string clientUuid, string? displayName)
    {
        lock (_lock)
        {
            // This is an upsert. The first call inserts the row with created_at_utc and
            // last_seen_utc both set to now. Later calls only replace display_name and
            // last_seen_utc, so the creation time and all counters are kept.
            string sql = @"
                INSERT INTO player_stats (client_uuid, display_name, created_at_utc, last_seen_utc)
                VALUES (@uuid, @name, @now, @now)
                ON CONFLICT(client_uuid) DO UPDATE SET 
                    display_name = @name,
                    last_seen_utc = @now
            ";

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@uuid", clientUuid);
            cmd.Parameters.AddWithValue("@name", displayName);
            // The "o" format gives an ISO 8601 round-trip string ending in Z for UTC. The same
            // @now value fills both timestamps on insert.
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Načte statistiky hráče
    /// </summary>
    public PlayerStats? GetPlayerStats(string clientUuid)
    {
        lock (_lock)
        {
            string sql = "SELECT * FROM player_stats WHERE client_uuid = @uuid";

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@uuid", clientUuid);

            // client_uuid is the primary key, so at most one row comes back. The method returns
            // null when EnsurePlayerExists was never called for this uuid.
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return ReadPlayerStats(reader);
            }

            return null;
        }
    }

    /// <summary>
    /// Načte žebříček hráčů
    /// </summary>
    public List<PlayerStats> GetLeaderboard(string sortBy, int limit = 100)
    {
        lock (_lock)
        {
            // Sanitize sort column name
            string[] validColumns = { "crew_wins", "impostor_wins", "total_games", "total_kills", "tasks_completed" };
            // The match is exact and case-sensitive. For example, "Crew_Wins", an empty string or
            // null all fall back to "total_games".
            if (!Array.Exists(validColumns, c => c == sortBy))
                sortBy = "total_games";

            // A column name cannot be bound as a parameter, so only the checked name is placed in
            // the text, while the limit stays bound. In SQLite a negative LIMIT means no upper
            // bound.
            string sql = $"SELECT * FROM player_stats ORDER BY {sortBy} DESC LIMIT @limit";

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@limit", limit);

            var list = new List<PlayerStats>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Rows keep the database order, highest value first. The order among tied rows is
                // not defined.
                list.Add(ReadPlayerStats(reader));
            }

            return list;
        }
    }

    /// <summary>
    /// Zvýší počet killů hráče
    /// </summary>
    public void IncrementKills(string clientUuid) => IncrementColumn(clientUuid, "total_kills");
    
    /// <summary>
    /// Zvýší počet smrtí hráče
    /// </summary>
    public void IncrementDeaths(string clientUuid) => IncrementColumn(clientUuid, "total_deaths");
    
    /// <summary>
    /// Zvýší počet splněných úkolů
    /// </summary>
    public void IncrementTasksCompleted(string clientUuid) => IncrementColumn(clientUuid, "tasks_completed");
    
    /// <summary>
    /// Zvýší počet nahlášených těl
    /// </summary>
    public void IncrementBodiesReported(string clientUuid) => IncrementColumn(clientUuid, "bodies_reported");
    
    /// <summary>
    /// Zvýší počet svolaných meetingů
    /// </summary>
    public void IncrementEmergencyMeetings(string clientUuid) => IncrementColumn(clientUuid, "emergency_meetings_called");
    
    /// <summary>
    /// Zvýší počet vyhození z meetingu
    /// </summary>
    public void IncrementTimesVotedOut(string clientUuid) => IncrementColumn(clientUuid, "times_voted_out");
    
    /// <summary>
    /// Zvýší počet úspěšných hlasování
    /// </summary>
    public void IncrementSuccessfulVotes(string clientUuid) => IncrementColumn(clientUuid, "successful_votes");
    
    /// <summary>
    /// Zvýší počet cheat incidentů
    /// </summary>
    public void IncrementCheatIncidents(string clientUuid) => IncrementColumn(clientUuid, "cheat_incidents");

    /// <summary>
    /// This raises the named counter by one and refreshes last_seen_utc. If no row exists for the
    /// uuid, the UPDATE matches nothing and silently does nothing, so EnsurePlayerExists has to run
    /// first for the counter to be recorded.
    /// </summary>
    private void IncrementColumn(string clientUuid, string column)
    {
        lock (_lock)
        {
            // Column names come from internal calls only.
            string sql = $@"
                UPDATE player_stats 
                SET {column} = {column} + 1, last_seen_utc = @now
                WHERE client_uuid = @uuid
            ";

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@uuid", clientUuid);
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Zaznamená konec hry a aktualizuje statistiky
    /// </summary>
    public void RecordGameEnd(GameEndStats stats)
    {
        lock (_lock)
        {
            // The transaction makes the updates for all players in the game commit together, or
            // not at all.
            using var transaction = _connection.BeginTransaction();

            try
            {
                // With an empty Players list, an empty transaction is committed and the log
                // reports 0 players.
                foreach (var playerStats in stats.Players)
                {
                    // This is an UPDATE only, so a player without an existing row is skipped
                    // without any error.
                    string sql = @"
                        UPDATE player_stats SET
                            total_games = total_games + 1,
                            games_as_crew = games_as_crew + @asCrew,
                            games_as_impostor = games_as_impostor + @asImpostor,
                            crew_wins = crew_wins + @crewWin,
                            impostor_wins = impostor_wins + @impostorWin,
                            total_playtime_seconds = total_playtime_seconds + @playtime,
                            last_seen_utc = @now
                        WHERE client_uuid = @uuid
                    ";

                    using var cmd = _connection.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@uuid", playerStats.ClientUuid);
                    // WasCrew and WasImpostor are separate flags. If both are true, both role
                    // counters rise. If both are false, only total_games rises. For example, an
                    // impostor in a game where CrewWon is false gets asImpostor 1, impostorWin 1
                    // and crewWin 0.
                    cmd.Parameters.AddWithValue("@asCrew", playerStats.WasCrew ? 1 : 0);
                    cmd.Parameters.AddWithValue("@asImpostor", playerStats.WasImpostor ? 1 : 0);
                    cmd.Parameters.AddWithValue("@crewWin", playerStats.WasCrew && stats.CrewWon ? 1 : 0);
                    cmd.Parameters.AddWithValue("@impostorWin", playerStats.WasImpostor && !stats.CrewWon ? 1 : 0);
                    cmd.Parameters.AddWithValue("@playtime", playerStats.PlaytimeSeconds);
                    // The time is taken again for each player, so players in the same game can get
                    // slightly different last_seen_utc values.
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
                _logger.LogInformation("Game stats uloženy pro {Count} hráčů", stats.Players.Count);
            }
            catch
            {
                // Rolling back undoes the updates already made for earlier players in the loop.
                // Rethrowing then lets the caller see the original exception.
                transaction.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Columns are looked up by name, so the column order returned by SELECT * does not matter.
    /// Only the three text columns are checked for NULL. The integer counters are read directly as
    /// Int32 and rely on their DEFAULT 0.
    /// </summary>
    private PlayerStats ReadPlayerStats(SqliteDataReader reader)
    {
        return new PlayerStats
        {
            ClientUuid = reader.GetString(reader.GetOrdinal("client_uuid")),
            DisplayName = reader.IsDBNull(reader.GetOrdinal("display_name")) ? null : reader.GetString(reader.GetOrdinal("display_name")),
            TotalGames = reader.GetInt32(reader.GetOrdinal("total_games")),
            GamesAsCrew = reader.GetInt32(reader.GetOrdinal("games_as_crew")),
            GamesAsImpostor = reader.GetInt32(reader.GetOrdinal("games_as_impostor")),
            CrewWins = reader.GetInt32(reader.GetOrdinal("crew_wins")),
            ImpostorWins = reader.GetInt32(reader.GetOrdinal("impostor_wins")),
            TotalKills = reader.GetInt32(reader.GetOrdinal("total_kills")),
            TotalDeaths = reader.GetInt32(reader.GetOrdinal("total_deaths")),
            TasksCompleted = reader.GetInt32(reader.GetOrdinal("tasks_completed")),
            BodiesReported = reader.GetInt32(reader.GetOrdinal("bodies_reported")),
            EmergencyMeetingsCalled = reader.GetInt32(reader.GetOrdinal("emergency_meetings_called")),
            TimesVotedOut = reader.GetInt32(reader.GetOrdinal("times_voted_out")),
            SuccessfulVotes = reader.GetInt32(reader.GetOrdinal("successful_votes")),
            TotalPlaytimeSeconds = reader.GetInt32(reader.GetOrdinal("total_playtime_seconds")),
            CheatIncidents = reader.GetInt32(reader.GetOrdinal("cheat_incidents")),
            LastSeenUtc = reader.IsDBNull(reader.GetOrdinal("last_seen_utc")) ? null : reader.GetString(reader.GetOrdinal("last_seen_utc")),
            CreatedAtUtc = reader.IsDBNull(reader.GetOrdinal("created_at_utc")) ? null : reader.GetString(reader.GetOrdinal("created_at_utc"))
        };
    }

    /// <summary>
    /// The connection is closed and then disposed. No other method can use the instance after this.
    /// </summary>
    public void Dispose()
    {
        _connection.Close();
        _connection.Dispose();
    }
}

/// <summary>
/// Statistiky z konce hry
/// </summary>
public class GameEndStats
{
    /// <summary>
    /// CrewWon decides which side's win counter RecordGameEnd raises for each player, together with
    /// that player's role flags.
    /// </summary>
    public bool CrewWon { get; set; }
    public List<PlayerGameStats> Players { get; set; } = new();
}

/// <summary>
/// Statistiky jednoho hráče ze hry
/// </summary>
public class PlayerGameStats
{
    /// <summary>
    /// This must match an existing client_uuid row, otherwise the player's game is not recorded.
    /// </summary>
    public required string ClientUuid { get; set; }
    public bool WasCrew { get; set; }
    public bool WasImpostor { get; set; }
    /// <summary>
    /// This value is added to total_playtime_seconds.
    /// </summary>
    public int PlaytimeSeconds { get; set; }
}
