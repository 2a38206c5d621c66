/*
 * Holds the server's tunable settings as flat properties with built-in defaults, and reads or
 * writes them as JSON. Load falls back to a fresh default instance when the file is absent or the
 * JSON deserializes to null, so callers get a usable object either way. Properties that the JSON
 * leaves out keep their initializer defaults, because the deserializer builds the object before it
 * fills fields in. Load and Save both register JsonStringEnumConverter, so enum values such as the
 * tie policy are written and read as names rather than numbers, and a file written by Save can be
 * read back by Load.
 */
namespace DraneZa.Server;

using System.Text.Json;
using System.Text.Json.Serialization;
using DraneZa.Shared;

public class ServerConfig
{
    public int TcpPort { get; set; } = 25565;
    public int HttpPort { get; set; } = 8080;
    public int MaxPacketSizeBytes { get; set; } = 4 * 1024 * 1024; // 4 MiB
    public int TickMs { get; set; } = 100;
    public int PositionBroadcastRateMs { get; set; } = 250;
    public double MaxSpeedMps { get; set; } = 12.0;
    public double MovementValidationWindowSec { get; set; } = 0.2;
    public double TeleportThresholdMeters { get; set; } = 50.0;
    /// <summary>
    /// AntiCheat.CanPerformAction reads the restrict and kick thresholds and compares the score
    /// with &gt;=, so a score of exactly 5 already restricts and exactly 10 blocks every action.
    /// </summary>
    public int CheatScoreWarnThreshold { get; set; } = 3;
    public int CheatScoreRestrictThreshold { get; set; } = 5;
    public int CheatScoreKickThreshold { get; set; } = 10;
    public double KillDistanceM { get; set; } = 50.0;
    public int KillCooldownMs { get; set; } = 25_000;
    public double MeetingArrivalRadiusM { get; set; } = 6.0;
    public int ArrivalBaseMs { get; set; } = 5_000;
    public int ArrivalSafetyMarginMs { get; set; } = 2_000;
    public int AllowedLateMs { get; set; } = 5_000;
    public int DiscussionPhaseMs { get; set; } = 15_000;
    public int VotingPhaseMs { get; set; } = 30_000;
    public int EmergencyMeetingCooldownMs { get; set; } = 60_000;
    public int MaxEmergencyMeetingsPerPlayer { get; set; } = 2;
    public double ReportDistanceM { get; set; } = 50.0;
    public double TaskStartDistanceM { get; set; } = 10.0;
    public int TaskLeaveDebounceMs { get; set; } = 2000;
    public int TaskProgressKeepaliveMs { get; set; } = 5000;
    public int SnapshotEvents { get; set; } = 500;
    public int SnapshotIntervalMs { get; set; } = 60_000;
    public int WalMaxSizeMb { get; set; } = 64;
    public string DataPath { get; set; } = "../data";
    public int HostTimeoutMs { get; set; } = 90_000;
    public int ReconnectWindowMs { get; set; } = 60_000;
    /// <summary>
    /// 24 * 60 * 60 * 1000 = 86,400,000 ms, one day. An int holds at most about 2,147,483,647 ms,
    /// roughly 24.8 days, so a multi-day value written in this form overflows past that.
    /// </summary>
    public int IdleLobbyTtlMs { get; set; } = 24 * 60 * 60 * 1000;
    /// <summary>
    /// 30 * 60 * 1000 = 1,800,000 ms, thirty minutes.
    /// </summary>
    public int JoinCodeTtlMs { get; set; } = 30 * 60 * 1000;
    public int MaxPlayersPerLobby { get; set; } = 16;
    public int JoinRateLimitPerMinute { get; set; } = 10;
    public int SessionKeySizeBytes { get; set; } = 32;
    public int RsaKeySizeBits { get; set; } = 2048;
    public int StatsApiRateLimit { get; set; } = 60;
    /// <summary>
    /// Null unless the loaded JSON supplies a value.
    /// </summary>
    public string? StatsApiKey { get; set; } = null;
    public int DefaultImpostorCount { get; set; } = 2;
    public int DefaultTaskCount { get; set; } = 5;
    public TiePolicy DefaultTiePolicy { get; set; } = TiePolicy.DoNothing;
    public int SabotageCooldownMs { get; set; } = 30_000;
    public int CommsBlackoutDurationMs { get; set; } = 30_000;
    public int CriticalMeltdownDeadlineMs { get; set; } = 180_000;
    public double RepairStationDistanceM { get; set; } = 300.0;
    public int RepairStationHoldMs { get; set; } = 1500;
    public int SimultaneousRepairWindowMs { get; set; } = 250;

    public static ServerConfig Load(string path)
    {
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            var options = new JsonSerializerOptions
            {
                Converters = { new JsonStringEnumConverter() }
            };
            // Deserialize returns null for the JSON literal null, and the ?? keeps Load from
            // returning null. Malformed JSON still throws JsonException out of Load.
            return JsonSerializer.Deserialize<ServerConfig>(json, options) ?? new ServerConfig();
        }
        return new ServerConfig();
    }

    public void Save(string path)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };
        var json = JsonSerializer.Serialize(this, options);
        // WriteAllText creates the file or replaces its whole contents.
        File.WriteAllText(path, json);
    }
}
