/*
 * Plain data models for a location-based game: players, bodies, task points, meetings, sabotages
 * with repair stations, and processed OSM map data. Position is a mutable latitude/longitude value
 * type. Its equality compares both coordinates exactly, and its DistanceTo passes them to
 * MapHelper.Haversine, which returns metres on a sphere. The classes are property bags whose list
 * and set properties start empty, so callers can add to them without null checks. Objects refer to
 * each other by string ids such as ClientUuid, TaskId and BodyId rather than by references.
 * MapData.ReachablePositions is marked JsonIgnore and is left out of serialized map data.
 */
using System.Text.Json.Serialization;

namespace DraneZa.Server;

/// <summary>
/// The primary-constructor parameters only seed the settable properties, so a copy can be changed
/// freely. default(Position) is (0, 0).
/// </summary>
public struct Position(double Lat, double Lon) : IEquatable<Position>
{
    public double Lat { get; set; } = Lat;
    public double Lon { get; set; } = Lon;

    /// <summary>
    /// Returns metres and gives the same value in either direction. For example, 0.00008° of
    /// latitude apart comes to about 8.9 m.
    /// </summary>
    public double DistanceTo(Position other) => MapHelper.Haversine(
        Lat, Lon,
        other.Lat, other.Lon);

    public override readonly string ToString() => $"Position ({Lat}, {Lon})";

    public static bool operator !=(Position left, Position right) => !(left == right);
    /// <summary>
    /// Uses exact double comparison with no tolerance, so positions that differ by any rounding
    /// error are unequal.
    /// </summary>
    public static bool operator ==(Position left, Position right) => left.Lat == right.Lat && left.Lon == right.Lon;

    /// <summary>
    /// The XOR makes (a, b) and (b, a) hash alike, but Equals still tells them apart.
    /// </summary>
    public override readonly int GetHashCode() => Lat.GetHashCode() ^ Lon.GetHashCode();

    /// <summary>
    /// Only a boxed Position can match, so any other type or null returns false.
    /// </summary>
    public override readonly bool Equals(object? obj) => obj is Position position && Equals(position);

    public readonly bool Equals(Position other) => this == other;

    /// <summary>
    /// Lets callers write var (lat, lon) = position.
    /// </summary>
    public readonly void Deconstruct(out double Lat, out double Lon)
    {
        Lat = this.Lat;
        Lon = this.Lon;
    }
}

/// <summary>
/// Harita hesapları.
/// </summary>
public static class MapHelper
{
    /// <summary>
    /// İki nokta arasındaki büyük daire mesafesi (metre).
    /// </summary>
    public static double Haversine(double lat1, double lon1, double lat2, double lon2)
    {
        // Mean Earth radius in metres, which fixes the unit of the result.
        const double EarthRadiusM = 6371000;
        // Turns the degree differences into radians, because Math.Sin and Math.Cos expect radians.
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        // a is the haversine of the central angle and lies between 0 and 1 for valid coordinates.
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) *
                Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 2·atan2(√a, √(1−a)) gives the central angle in radians, and multiplying by the radius
        // gives the arc length. For example, 0.0001° of latitude gives about 1.745e-6 rad ×
        // 6371000 ≈ 11.1 m.
        return EarthRadiusM * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
}

/// <summary>
/// Connected player state and metadata.
/// </summary>
public class Player
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public Position Position { get; set; }
    public PlayerRole Role { get; set; }
    public PlayerState State { get; set; } = PlayerState.Alive;
    public CheatStatus CheatStatus { get; set; } = CheatStatus.Ok;
    /// <summary>
    /// Starts at 0 alongside CheatStatus.Ok.
    /// </summary>
    public int CheatScore { get; set; } = 0;
    public DateTime ConnectedAt { get; set; }
    public DateTime LastPositionUpdate { get; set; }
    public DateTime? LastKillTime { get; set; }
    public DateTime? LastEmergencyMeetingTime { get; set; }
    public int EmergencyMeetingsUsed { get; set; }
    /// <summary>
    /// Holds ids only, matched against the TaskId values in Tasks.
    /// </summary>
    public List<string> CompletedTaskIds { get; set; } = new();
    public List<GameTask> Tasks { get; set; } = new(); // This player's assigned tasks
    public string? CurrentTaskId { get; set; }
    public DateTime? TaskStartTime { get; set; }
    public bool IsOwner { get; set; } = false; // Lobby owner (only one per lobby)
    public bool IsReady { get; set; } = false; // Ready flag before match start
    public long LastEventId { get; set; } = 0; // Son alınan event ID (reconnect için)
    public int Ping { get; set; } = -1; // Son raporlanan ping (ms), bilinmiyorsa -1
    /// <summary>
    /// A Queue, so the oldest recorded position and time come out first.
    /// </summary>
    public Queue<(Position Pos, DateTime Time)> PositionHistory { get; set; } = new();
}

/// <summary>
/// Lobby içindeki bir ceset.
/// </summary>
public class Body
{
    public required string BodyId { get; set; }
    public required string VictimId { get; set; }
    public required string KillerId { get; set; }
    public Position Location { get; set; }
    public DateTime KilledAt { get; set; }
    public bool Reported { get; set; }
    /// <summary>
    /// Stays null until the body is reported.
    /// </summary>
    public string? ReportedBy { get; set; }
}

/// <summary>
/// Lobby içindeki sabit bir görev noktası.
/// </summary>
public class GameTask
{
    public required string TaskId { get; set; }
    public required string Name { get; set; }
    public Position Location { get; set; }
    public TaskType Type { get; set; }
}

/// <summary>
/// Lobby içindeki bir toplantı oturumu.
/// </summary>
public class Meeting
{
    public required string MeetingId { get; set; }
    public MeetingType Type { get; set; }
    public string? ReportedBodyId { get; set; }
    public required string CallerId { get; set; }
    public Position MeetingLocation { get; set; }
    public DateTime StartTime { get; set; }
    /// <summary>
    /// The time by which players are expected to reach MeetingLocation.
    /// </summary>
    public DateTime ArrivalDeadline { get; set; }
    public DateTime? DiscussionEndTime { get; set; }
    public DateTime VotingEndTime { get; set; }
    /// <summary>
    /// A set, so recording the same player's arrival twice has no effect.
    /// </summary>
    public HashSet<string> ArrivedPlayers { get; set; } = new();
    public Dictionary<string, string> Votes { get; set; } = new(); // Voter -> VotedFor ("skip" allowed)
    public DateTime? LastVoteChangeTime { get; set; } // Track vote debounce
}

/// <summary>
/// Lobby içindeki aktif bir sabotaj.
/// </summary>
public class Sabotage
{
    public required string SabotageId { get; set; }
    public SabotageType Type { get; set; }
    public SabotageState State { get; set; } = SabotageState.Active;
    public required string InitiatorId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? Deadline { get; set; }  // Max N minutes to complete
    public DateTime? RepairedAt { get; set; }
    public string? RepairedBy { get; set; }
    public List<RepairStation> RepairStations { get; set; } = new();
    /// <summary>
    /// Starts at 0, so a sabotage that never sets it requires no simultaneous repairs.
    /// </summary>
    public int RequiredSimultaneousRepairs { get; set; } = 0;  // For StationCombination
}

/// <summary>
/// Sabotaj onarım istasyonu.
/// </summary>
public class RepairStation
{
    public required string StationId { get; set; }
    public required string Name { get; set; }
    public Position Location { get; set; }
    public bool IsBeingRepaired { get; set; } = false;
    public string? RepairingPlayerId { get; set; }
    public DateTime? RepairStartTime { get; set; }
    public bool IsRepaired { get; set; } = false;
    /// <summary>
    /// Defaults to 3000 ms, which is 3 seconds per station.
    /// </summary>
    public int RepairDurationMs { get; set; } = 3000;
}

/// <summary>
/// Sunucudan işlenmiş OSM harita verisi.
/// </summary>
public class MapData
{
    public Position Center { get; set; }
    /// <summary>
    /// Measured in metres around Center.
    /// </summary>
    public double RadiusMeters { get; set; }
    public DateTime FetchedAt { get; set; }

    public List<MapBuilding> Buildings { get; set; } = new();
    public List<MapPathway> Pathways { get; set; } = new();
    public List<MapArea> Areas { get; set; } = new();
    public List<MapPOI> PointsOfInterest { get; set; } = new();

    // App tasks API'sine asla dışarı sızmayacak nav sınırı.
    [JsonIgnore]
    public List<Position> ReachablePositions { get; set; } = new();
}

/// <summary>
/// OSM binası.
/// </summary>
public class MapBuilding
{
    public required string Id { get; set; }
    public List<Position> Outline { get; set; } = new();
    public string? BuildingType { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Stays 0 when the level count is unknown.
    /// </summary>
    public int Levels { get; set; }
}

/// <summary>
/// OSM yolu (yol, patika, kaldırım).
/// </summary>
public class MapPathway
{
    public required string Id { get; set; }
    public List<Position> Points { get; set; } = new();
    public PathType PathType { get; set; }
    public string? Name { get; set; }
    public bool IsWalkable { get; set; }
    public double Width { get; set; }
    /// <summary>
    /// Set separately from IsPartiallyReachable, so both flags may be false.
    /// </summary>
    public bool IsFullyReachable { get; set; }
    public bool IsPartiallyReachable { get; set; }
}

/// <summary>
/// Park veya yeşil alan.
/// </summary>
public class MapArea
{
    public required string Id { get; set; }
    public List<Position> Outline { get; set; } = new();
    public MapAreaType AreaType { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// İlgi noktası (görev yerleşimi için).
/// </summary>
public class MapPOI
{
    public required string Id { get; set; }
    public Position Position { get; set; }
    public MapPOIType PoiType { get; set; }
    public string? Name { get; set; }
}
