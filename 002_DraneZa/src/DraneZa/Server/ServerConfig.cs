/*
 * Holds the server's tunable settings with built-in defaults, and reads or writes them as JSON
 * through System.Text.Json. Load falls back to an all-default instance when the file is missing or
 * holds null, and Save writes the current values indented so that the same file can be loaded
 * back.
 */
namespace DraneZa.Server;

public class ServerConfig
{
    public int TcpPort { get; set; } = 7878;
    public int HttpPort { get; set; } = 7879;
    public int MaxPacketSizeBytes { get; set; } = 4096;
    public int TickMs { get; set; } = 20;
    public int PositionBroadcastRateMs { get; set; } = 100;
    public double MaxSpeedMps { get; set; } = 15.0;
    public double MovementValidationWindowSec { get; set; } = 2.0;
    public double TeleportThresholdMeters { get; set; } = 50.0;
    /// <summary>
    /// The default cheat-score thresholds rise from warn at 1 to restrict at 5 to kick at 10.
    /// </summary>
    public int CheatScoreWarnThreshold { get; set; } = 1;
    public int CheatScoreRestrictThreshold { get; set; } = 5;
    public int CheatScoreKickThreshold { get; set; } = 10;
    public double KillDistanceM { get; set; } = 5.0;
    public int KillCooldownMs { get; set; } = 45000;
    public double MeetingArrivalRadiusM { get; set; } = 3.0;
    public int ArrivalBaseMs { get; set; } = 2000;
    public int ArrivalSafetyMarginMs { get; set; } = 5000;
    public int AllowedLateMs { get; set; } = 1500;
    public int DiscussionPhaseMs { get; set; } = 15000;
    public int VotingPhaseMs { get; set; } = 30000;
    public int EmergencyMeetingCooldownMs { get; set; } = 60000;
    public int MaxEmergencyMeetingsPerPlayer { get; set; } = 1;
    public double EmergencyMeetingCallRadiusM { get; set; } = 5.0;
    public double ReportDistanceM { get; set; } = 5.0;
    public double TaskStartDistanceM { get; set; } = 3.0;
    public int TaskLeaveDebounceMs { get; set; } = 1000;
    public int TaskProgressKeepaliveMs { get; set; } = 10000;
    public int SnapshotEvents { get; set; } = 1000;
    public int SnapshotIntervalMs { get; set; } = 30000;
    public int WalMaxSizeMb { get; set; } = 100;
    public string DataPath { get; set; } = "./data";
    public int HostTimeoutMs { get; set; } = 30000;
    /// <summary>
    /// 120000 ms is two minutes; IdleLobbyTtlMs below is 3600000 ms, one hour, and JoinCodeTtlMs is
    /// 300000 ms, five minutes.
    /// </summary>
    public int ReconnectWindowMs { get; set; } = 120000;
    public int IdleLobbyTtlMs { get; set; } = 3600000;
    public int JoinCodeTtlMs { get; set; } = 300000;
    public int MaxPlayersPerLobby { get; set; } = 10;
    public int JoinRateLimitPerMinute { get; set; } = 10;
    /// <summary>
    /// 16 bytes gives a 128-bit session key.
    /// </summary>
    public int SessionKeySizeBytes { get; set; } = 16;
    public int RsaKeySizeBits { get; set; } = 2048;
    public int StatsApiRateLimit { get; set; } = 60;
    public string? StatsApiKey { get; set; }
    public int DefaultImpostorCount { get; set; } = 2;
    public int DefaultTaskCount { get; set; } = 10;
    public TiePolicy DefaultTiePolicy { get; set; } = TiePolicy.NoEject;
    public int SabotageCooldownMs { get; set; } = 60000;
    public int CommsBlackoutDurationMs { get; set; } = 30000;
    public int CriticalMeltdownDeadlineMs { get; set; } = 30000;
    public double RepairStationDistanceM { get; set; } = 5.0;
    public int RepairStationHoldMs { get; set; } = 3000;
    public int SimultaneousRepairWindowMs { get; set; } = 3000;
    public string? OverpassApiUrl { get; set; } = "https://overpass-api.de/api/interpreter";
    public int OverpassTimeoutSec { get; set; } = 30;
    public int OverpassCacheMaxEntries { get; set; } = 100;
    public bool OverpassEnabled { get; set; } = false;
    public double MinTaskSpacingMeters { get; set; } = 5.0;

    /// <summary>
    /// Uses default serializer options, so JSON keys must match the property names' casing exactly,
    /// keys that are absent keep their initializer defaults, and TiePolicy is read as a number.
    /// Malformed JSON throws instead of falling back to defaults.
    /// </summary>
    public static ServerConfig Load(string path)
    {
        if (!File.Exists(path))
            return new ServerConfig();

        string json = File.ReadAllText(path);
        // Deserialize returns null for the JSON literal null, which also yields the defaults.
        return System.Text.Json.JsonSerializer.Deserialize<ServerConfig>(json) ?? new ServerConfig();
    }

    /// <summary>
    /// Overwrites any existing file; because it uses the same default naming as Load, a saved file
    /// loads back with the same values.
    /// </summary>
    public void Save(string path)
    {
        string json = System.Text.Json.JsonSerializer.Serialize(this,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }
}
