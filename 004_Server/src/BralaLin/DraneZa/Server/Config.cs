/*
 * Holds the server's tunable settings with built-in defaults, grouped by subsystem; fields ending
 * in Ms are milliseconds and Sec are seconds. Load reads a JSON file when one exists and falls
 * back to defaults for a missing file or a JSON null. It then lets environment variables override
 * the ports, data path, POI service URL and stats API key. Save writes the current values back,
 * and JsonOptions supplies the same camelCase, string-enum settings in both directions, so a saved
 * file loads with matching property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneZa.Server;

public class ServerConfig
{
    // Networking
    public int TcpPort { get; set; } = 7777;
    public int HttpPort { get; set; } = 8088;
    public int MaxPacketSizeBytes { get; set; } = 1_048_576; // 1 MB

    // Timing
    public int TickMs { get; set; } = 200;
    public int PositionBroadcastRateMs { get; set; } = 1000;

    // Movement
    public double MaxSpeedMps { get; set; } = 12.0; // 12 m/s (≈43 km/h)
    /// <summary>
    /// Minimum span between the first and last history samples before AntiCheat computes an average
    /// speed against MaxSpeedMps × 1.2.
    /// </summary>
    public double MovementValidationWindowSec { get; set; } = 5.0;
    /// <summary>
    /// AntiCheat treats any single move longer than this as a teleport, checked before the speed
    /// limit.
    /// </summary>
    public double TeleportThresholdMeters { get; set; } = 50.0;

    // Anti-Cheat
    public int CheatScoreWarnThreshold { get; set; } = 10;
    public int CheatScoreRestrictThreshold { get; set; } = 25;
    public int CheatScoreKickThreshold { get; set; } = 50;

    // Kill
    public double KillDistanceM { get; set; } = 10.0;
    public int KillCooldownMs { get; set; } = 30000; // 30s

    // Meeting
    public double MeetingArrivalRadiusM { get; set; } = 15.0;
    public int ArrivalBaseMs { get; set; } = 30000; // 30s to reach meeting point
    public int ArrivalSafetyMarginMs { get; set; } = 500;
    public int AllowedLateMs { get; set; } = 2000;
    public int DiscussionPhaseMs { get; set; } = 30000; // 30s chat only
    public int VotingPhaseMs { get; set; } = 45000;
    public int EmergencyMeetingCooldownMs { get; set; } = 60000;

    // Meeting - Emergency
    public int MaxEmergencyMeetingsPerPlayer { get; set; } = 1;
    public double EmergencyMeetingCallRadiusM { get; set; } = 15.0;

    // Dead Body Reporting
    public double ReportDistanceM { get; set; } = 5.0;

    // Tasks
    public double TaskStartDistanceM { get; set; } = 3.0;
    public int TaskLeaveDebounceMs { get; set; } = 2000;
    public int TaskProgressKeepaliveMs { get; set; } = 5000;

    // WAL Persistence
    public int SnapshotEvents { get; set; } = 200;
    public int SnapshotIntervalMs { get; set; } = 300000; // 5 min
    public int WalMaxSizeMb { get; set; } = 10;
    /// <summary>
    /// Relative by default, so file APIs resolve it against the process's working directory.
    /// </summary>
    public string DataPath { get; set; } = "data";

    // Disconnect
    public int HostTimeoutMs { get; set; } = 15000;
    public int ReconnectWindowMs { get; set; } = 60000;
    public int IdleLobbyTtlMs { get; set; } = 3600000; // 1h
    /// <summary>
    /// 86400000 ms fits in an int, whose maximum of 2147483647 ms is about 24.8 days.
    /// </summary>
    public int JoinCodeTtlMs { get; set; } = 86400000; // 24h

    // Security
    public int MaxPlayersPerLobby { get; set; } = 15;
    public int JoinRateLimitPerMinute { get; set; } = 10;
    /// <summary>
    /// SessionCrypto rejects any key that is not 32 bytes, so keys it accepts have this size.
    /// </summary>
    public int SessionKeySizeBytes { get; set; } = 32; // AES-256
    /// <summary>
    /// With OAEP-SHA1 padding, a 2048-bit key can wrap up to 214 bytes (256 − 2×20 − 2), ample for
    /// a 32-byte key or 16-byte IV.
    /// </summary>
    public int RsaKeySizeBits { get; set; } = 2048;
    public int StatsApiRateLimit { get; set; } = 100; // requests per minute
    /// <summary>
    /// Stays null unless set in the file or through DRANEZA_API_KEY.
    /// </summary>
    public string? StatsApiKey { get; set; } = null;

    // Round & Game Config
    public int DefaultImpostorCount { get; set; } = 1;
    public int DefaultTaskCount { get; set; } = 5;
    public TiePolicy DefaultTiePolicy { get; set; } = TiePolicy.NoEject;

    // Sabotage
    public int SabotageCooldownMs { get; set; } = 30000;
    public int CommsBlackoutDurationMs { get; set; } = 30000;
    public int CriticalMeltdownDeadlineMs { get; set; } = 45000;
    public double RepairStationDistanceM { get; set; } = 5.0;
    public int RepairStationHoldMs { get; set; } = 3000;
    public int SimultaneousRepairWindowMs { get; set; } = 5000;

    // Overpass POI
    public string OverpassApiUrl { get; set; } = "https://overpass.example/api/interpreter";
    public int OverpassTimeoutSec { get; set; } = 30;
    public int OverpassCacheMaxEntries { get; set; } = 100;
    public bool OverpassEnabled { get; set; } = true;

    // Task POI catalogue sampling
    public double MinTaskSpacingMeters { get; set; } = 20.0; // Minimum distance between assigned task POIs

    /// <summary>
    /// A missing file yields defaults. Malformed JSON is not caught, so the JsonException reaches
    /// the caller.
    /// </summary>
    public static ServerConfig Load(string path)
    {
        ServerConfig config;
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            // A file containing just null deserializes to null, so the fallback keeps config
            // non-null; properties absent from the JSON keep their initializer defaults.
            config = JsonSerializer.Deserialize<ServerConfig>(json, JsonOptions.Default) ?? new ServerConfig();
        }
        else
        {
            config = new ServerConfig();
        }

        // Allow environment variable overrides
        config.ApplyEnvironmentOverrides();
        return config;
    }

    /// <summary>
    /// Environment values win over both the file and the defaults because Load applies them last.
    /// Ports change only when the value parses as an int, and strings only when non-empty, so an
    /// empty or unparsable variable leaves the existing value.
    /// </summary>
    private void ApplyEnvironmentOverrides()
    {
        if (int.TryParse(Environment.GetEnvironmentVariable("DRANEZA_TCP_PORT"), out var tcpPort))
            TcpPort = tcpPort;
        if (int.TryParse(Environment.GetEnvironmentVariable("DRANEZA_HTTP_PORT"), out var httpPort))
            HttpPort = httpPort;
        var dataPath = Environment.GetEnvironmentVariable("DRANEZA_DATA_PATH");
        if (!string.IsNullOrEmpty(dataPath))
            DataPath = dataPath;
        var overpassUrl = Environment.GetEnvironmentVariable("DRANEZA_OVERPASS_URL");
        if (!string.IsNullOrEmpty(overpassUrl))
            OverpassApiUrl = overpassUrl;

        var apiKey = Environment.GetEnvironmentVariable("DRANEZA_API_KEY");
        if (!string.IsNullOrEmpty(apiKey))
            StatsApiKey = apiKey;
    }

    /// <summary>
    /// Writes every public property, including values that came from environment overrides, and
    /// replaces any existing file.
    /// </summary>
    public void Save(string path)
    {
        var json = JsonSerializer.Serialize(this, JsonOptions.Indented);
        File.WriteAllText(path, json);
    }
}

public static class JsonOptions
{
    /// <summary>
    /// Compact form used for reading; with camelCase names and enums as strings, Load expects keys
    /// such as tcpPort.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false
    };

    /// <summary>
    /// Same settings with indentation, used by Save so the written file stays readable and reads
    /// back through Default.
    /// </summary>
    public static readonly JsonSerializerOptions Indented = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true
    };
}
