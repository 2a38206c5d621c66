/*
 * Holds the server's tunable limits and timings as one object whose defaults are written inline,
 * so a missing config file still gives a complete set. Load reads JSON with System.Text.Json and
 * Save writes the current values back indented. The property names are the JSON keys, so renaming
 * a property changes the file format. Durations are plain ints in milliseconds, and distances are
 * doubles in metres.
 */
namespace DraneZa.Server;

public class ServerConfig
{
    public int TcpPort { get; set; } = 7777;
    public int HttpPort { get; set; } = 8080;
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    public int MaxPacketSizeBytes { get; set; } = 1024 * 1024; // 1MB
    public int TickMs { get; set; } = 100;
    public int PositionBroadcastRateMs { get; set; } = 100;
    
    // Anticheat settings
    public double MaxSpeedMps { get; set; } = 3.33; // ~12 km/h
    public double MovementValidationWindowSec { get; set; } = 5;
    public double TeleportThresholdMeters { get; set; } = 1000;
    public int CheatScoreWarnThreshold { get; set; } = 3;
    public int CheatScoreRestrictThreshold { get; set; } = 5;
    public int CheatScoreKickThreshold { get; set; } = 8;
    
    // Game balance
    public double KillDistanceM { get; set; } = 20;
    /// <summary>
    /// Millisecond settings are ints, which caps each one at int.MaxValue, about 24.8 days.
    /// </summary>
    public int KillCooldownMs { get; set; } = 30000; // 30 seconds
    public double MeetingArrivalRadiusM { get; set; } = 100;
    public int ArrivalBaseMs { get; set; } = 15000; // 15 seconds
    public int ArrivalSafetyMarginMs { get; set; } = 3000;
    public int AllowedLateMs { get; set; } = 2000;
    public int DiscussionPhaseMs { get; set; } = 15000; // 15 seconds discussion
    public int VotingPhaseMs { get; set; } = 45000; // 45 seconds for voting
    
    // Emergency meeting settings
    public int EmergencyMeetingCooldownMs { get; set; } = 20000; // 20 seconds cooldown per player
    public int MaxEmergencyMeetingsPerPlayer { get; set; } = 3; // Max meetings per game per player
    public double ReportDistanceM { get; set; } = 50; // Distance to report body
    
    // Task settings
    public double TaskStartDistanceM { get; set; } = 5;
    public int TaskLeaveDebounceMs { get; set; } = 300;
    public int TaskProgressKeepaliveMs { get; set; } = 1000;
    
    // Persistence
    public int SnapshotEvents { get; set; } = 50;
    public int SnapshotIntervalMs { get; set; } = 30000;
    public int WalMaxSizeMb { get; set; } = 512;
    public string DataPath { get; set; } = "./data";
    
    // Lobby management
    public int HostTimeoutMs { get; set; } = 600000; // 10 minutes
    /// <summary>
    /// 30000 ms is 30 seconds.
    /// </summary>
    public int ReconnectWindowMs { get; set; } = 30000;
    public int IdleLobbyTtlMs { get; set; } = 1800000; // 30 min
    public int JoinCodeTtlMs { get; set; } = 900000; // 15 min
    public int MaxPlayersPerLobby { get; set; } = 8;
    public int JoinRateLimitPerMinute { get; set; } = 10;
    
    // Encryption
    public int SessionKeySizeBytes { get; set; } = 32;
    public int RsaKeySizeBits { get; set; } = 2048;
    
    // HTTP API
    public int StatsApiRateLimit { get; set; } = 60; // per lobby/min
    public string StatsApiKey { get; set; } = ""; // optional
    
    // Default game settings
    public int DefaultImpostorCount { get; set; } = 1;
    public int DefaultTaskCount { get; set; } = 8;
    public TiePolicy DefaultTiePolicy { get; set; } = TiePolicy.Nobody;
    
    /// <summary>
    /// Returns the defaults when the file is absent, and also when the JSON is the literal null,
    /// because Deserialize then yields null. Keys missing from the file keep their inline defaults,
    /// since the deserializer sets only the properties it finds. With the default options, key
    /// names must match the property names case-sensitively. Malformed JSON is not caught here and
    /// throws JsonException to the caller.
    /// </summary>
    public static ServerConfig Load(string path)
    {
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            return System.Text.Json.JsonSerializer.Deserialize<ServerConfig>(json) ?? new ServerConfig();
        }
        return new ServerConfig();
    }
    
    /// <summary>
    /// Overwrites the whole file. WriteAllText throws if the target directory does not exist.
    /// </summary>
    public void Save(string path)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(path, json);
    }
}
