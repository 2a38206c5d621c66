using System.Text.Json.Serialization;

namespace DraneZa.Server;

/// <summary>
/// Payload for when voting ends.
/// </summary>
public class VotingClosedPayload
{
    public Dictionary<string, int> VoteCounts { get; set; } = new();
    public string? EjectedPlayerId { get; set; }
    public bool WasTie { get; set; }
}

/// <summary>
/// Payload for when a player is ejected.
/// </summary>
public class PlayerEjectedPayload
{
    public required string ClientUuid { get; set; }
    public PlayerRole Role { get; set; }
}

/// <summary>
/// Payload for when a task is completed.
/// </summary>
public class TaskCompletedPayload
{
    public required string ClientUuid { get; set; }
    public required string TaskId { get; set; }
    public int TotalCompleted { get; set; }
    public int TotalTasks { get; set; }
}

/// <summary>
/// Payload for game ended events.
/// </summary>
public class GameEndedPayload
{
    public required string WinningFaction { get; set; }
    public required string Reason { get; set; }
    public List<string>? Winners { get; set; }
}

public class HostChangedPayload
{
    public required string NewHostId { get; set; }
    public required string PreviousHostId { get; set; }
}

public class CheatDetectedPayload
{
    public required string ClientUuid { get; set; }
    public required string Violation { get; set; }
    public int NewCheatScore { get; set; }
    public CheatStatus NewStatus { get; set; }
}

// ============================================================================
// SABOTAGE EVENTS
// ============================================================================

/// <summary>
/// Payload for when a sabotage begins.
/// </summary>
public class SabotageStartedPayload
{
    public required string SabotageId { get; set; }
    public SabotageType Type { get; set; }
    public required string InitiatorId { get; set; }
    public DateTime? Deadline { get; set; }
    public List<RepairStationInfo>? RepairStations { get; set; }
    public int RequiredSimultaneousRepairs { get; set; }
}

/// <summary>
/// Information about a repair station for the client.
/// </summary>
public class RepairStationInfo
{
    public required string StationId { get; set; }
    public required string Name { get; set; }
    public Position Location { get; set; }
    public int RepairDurationMs { get; set; }
}

/// <summary>
/// Payload for when a player starts repairing.
/// </summary>
public class RepairStartedPayload
{
    public required string SabotageId { get; set; }
    public required string StationId { get; set; }
    public required string PlayerId { get; set; }
}

/// <summary>
/// Payload for when a player stops repairing.
/// </summary>
public class RepairStoppedPayload
{
    public required string SabotageId { get; set; }
    public required string StationId { get; set; }
    public required string PlayerId { get; set; }
}

/// <summary>
/// Payload for repair progress updates.
/// </summary>
public class RepairProgressPayload
{
    public required string SabotageId { get; set; }
    public required string StationId { get; set; }
    public required string PlayerId { get; set; }
    public int ProgressMs { get; set; }
    public int RequiredMs { get; set; }
}

/// <summary>
/// Payload for when a sabotage is fixed.
/// </summary>
public class SabotageRepairedPayload
{
    public required string SabotageId { get; set; }
    public SabotageType Type { get; set; }
    public List<string> RepairerIds { get; set; } = new();
}

/// <summary>
/// Payload for when critical meltdown fails.
/// </summary>
public class SabotageMeltdownPayload
{
    public required string SabotageId { get; set; }
}
