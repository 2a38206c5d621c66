namespace DraneZa.Server;
using System.Text.Json;

/// <summary>
/// Instructs a client to deactivate a repair station.
/// </summary>
public class DeactivateRepairStation : Message
{
    public override string Type => MessageType.DeactivateRepairStation;

    /// <summary>
    /// The ID of the repair station.
    /// </summary>
    public required string StationId { get; set; }
}

/// <summary>
/// Broadcastable game event. Server may attach server_seq when persisting/broadcasting.
/// </summary>
public class GameEvent : Message
{
    public override string Type => MessageType.Event;

    /// <summary>
    /// The unique ID of the game event.
    /// </summary>
    public long EventId { get; set; } = 0;

    /// <summary>
    /// The sequence number of the game event.
    /// </summary>
    public long ServerSeq { get; set; } = 0;

    /// <summary>
    /// The dateTime of the game event.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The clientUuid of who sent the event.
    /// </summary>
    public string? Actor { get; set; }

    /// <summary>
    /// The type of the game event.
    /// </summary>
    public required string EventType { get; set; }

    /// <summary>
    /// The associated data of the game event.
    /// </summary>
    public object? Payload { get; set; }
}

/// <summary>
/// Payload containing the newly created lobby ID and join code.
/// </summary>
public class LobbyCreatedPayload
{
    /// <summary>
    /// The ID of the created lobby.
    /// </summary>
    public required string LobbyId { get; set; }

    /// <summary>
    /// The join code to be shared with other players.
    /// </summary>
    public required string JoinCode { get; set; }

    /// <summary>
    /// The owner ID of the lobby.
    /// </summary>
    public required string OwnerId { get; set; }
}

/// <summary>
/// Payload containing player information when someone joins.
/// </summary>
public class PlayerJoinedPayload
{
    /// <summary>
    /// The player's unique identifier.
    /// </summary>
    public required string ClientUuid { get; set; }

    /// <summary>
    /// The player's chosen display username.
    /// </summary>
    public required string DisplayName { get; set; }
}

/// <summary>
/// Payload containing information when a player leaves.
/// </summary>
public class PlayerLeftPayload
{
    /// <summary>
    /// The ID of the player who left.
    /// </summary>
    public required string ClientUuid { get; set; }

    /// <summary>
    /// The reason the player left.
    /// </summary>
    public string? Reason { get; set; }
}

/// <summary>
/// Payload containing game start information.
/// </summary>
public class GameStartedPayload
{
    /// <summary>
    /// The number of impostors in the game.
    /// </summary>
    public int ImpostorCount { get; set; }

    /// <summary>
    /// The total number of tasks.
    /// </summary>
    public int TaskCount { get; set; }
}

/// <summary>
/// Payload containing role assignment for a player.
/// </summary>
public class RoleAssignedPayload
{
    /// <summary>
    /// The player's unique identifier.
    /// </summary>
    public required string ClientUuid { get; set; }

    /// <summary>
    /// The assigned role.
    /// </summary>
    public PlayerRole Role { get; set; }

    /// <summary>
    /// The tasks assigned to this player (only for crew).
    /// </summary>
    public List<GameTask> Tasks { get; set; } = new();
}

/// <summary>
/// Payload containing player kill information.
/// </summary>
public class PlayerKilledPayload
{
    /// <summary>
    /// The ID of the victim.
    /// </summary>
    public required string VictimId { get; set; }

    /// <summary>
    /// The ID of the killer.
    /// </summary>
    public required string KillerId { get; set; }

    /// <summary>
    /// The ID of the body left behind.
    /// </summary>
    public required string BodyId { get; set; }

    /// <summary>
    /// The location where the kill occurred.
    /// </summary>
    public Position Location { get; set; } = new();
}

/// <summary>
/// Payload containing body report information.
/// </summary>
public class BodyReportedPayload
{
    /// <summary>
    /// The ID of the player who reported the body.
    /// </summary>
    public required string ReporterId { get; set; }

    /// <summary>
    /// The ID of the reported body.
    /// </summary>
    public required string BodyId { get; set; }

    /// <summary>
    /// The ID of the victim.
    /// </summary>
    public required string VictimId { get; set; }
}

/// <summary>
/// Payload containing emergency meeting call information.
/// </summary>
public class EmergencyMeetingCalledPayload
{
    /// <summary>
    /// The ID of the player who called the meeting.
    /// </summary>
    public required string CallerId { get; set; }
}

/// <summary>
/// Payload containing meeting start information.
/// </summary>
public class MeetingStartedPayload
{
    /// <summary>
    /// The unique identifier of the meeting.
    /// </summary>
    public required string MeetingId { get; set; }

    /// <summary>
    /// The type of meeting.
    /// </summary>
    public MeetingType Type { get; set; }

    /// <summary>
    /// The location where the meeting takes place.
    /// </summary>
    public Position MeetingLocation { get; set; } = new();

    /// <summary>
    /// The deadline for players to arrive at the meeting location.
    /// </summary>
    public DateTime ArrivalDeadline { get; set; }

    /// <summary>
    /// The end of the discussion (null if still in arriving phase).
    /// </summary>
    public DateTime? DiscussionEndTime { get; set; } = null;

    /// <summary>
    /// The deadline for voting.
    /// </summary>
    public DateTime VotingEndTime { get; set; }
}

/// <summary>
/// Payload containing player vote information.
/// </summary>
public class PlayerVotedPayload
{
    /// <summary>
    /// The ID of the voter.
    /// </summary>
    public required string VoterId { get; set; }

    /// <summary>
    /// The ID of who was voted for (null for skip).
    /// </summary>
    public string? TargetId { get; set; }
}

/// <summary>
/// Payload containing voting result information.
/// </summary>
public class VotingClosedPayload
{
    /// <summary>
    /// The vote counts for each player.
    /// </summary>
    public Dictionary<string, int> VoteCounts { get; set; } = new();

    /// <summary>
    /// The ID of the player who was ejected (null if no one was ejected).
    /// </summary>
    public string? EjectedPlayerId { get; set; }

    /// <summary>
    /// Whether there was a tie.
    /// </summary>
    public bool WasTie { get; set; }
}

/// <summary>
/// Payload containing player ejection information.
/// </summary>
public class PlayerEjectedPayload
{
    /// <summary>
    /// The player's unique identifier.
    /// </summary>
    public required string ClientUuid { get; set; }

    /// <summary>
    /// The player's role (for win condition checking).
    /// </summary>
    public PlayerRole Role { get; set; }
}

/// <summary>
/// Payload containing task completion information.
/// </summary>
public class TaskCompletedPayload
{
    /// <summary>
    /// The player who completed the task.
    /// </summary>
    public required string ClientUuid { get; set; }

    /// <summary>
    /// The ID of the completed task.
    /// </summary>
    public required string TaskId { get; set; }

    /// <summary>
    /// Total number of tasks completed by all crew.
    /// </summary>
    public int TotalCompleted { get; set; }

    /// <summary>
    /// Total number of tasks required to win.
    /// </summary>
    public int TotalTasks { get; set; }
}

/// <summary>
/// Payload containing game end information.
/// </summary>
public class GameEndedPayload
{
    /// <summary>
    /// The winning faction.
    /// </summary>
    public required string WinningFaction { get; set; }

    /// <summary>
    /// The reason the game ended.
    /// </summary>
    public required string Reason { get; set; }

    /// <summary>
    /// The IDs of the winning players.
    /// </summary>
    public List<string> Winners { get; set; } = new();
}

/// <summary>
/// Payload containing information when the host changes.
/// </summary>
public class HostChangedPayload
{
    /// <summary>
    /// The ID of the new host.
    /// </summary>
    public required string NewHostId { get; set; }

    /// <summary>
    /// The ID of the previous host.
    /// </summary>
    public required string PreviousHostId { get; set; }
}

/// <summary>
/// Payload containing cheat detection information.
/// </summary>
public class CheatDetectedPayload
{
    /// <summary>
    /// The player who triggered the cheat.
    /// </summary>
    public required string ClientUuid { get; set; }

    /// <summary>
    /// The type of violation.
    /// </summary>
    public required string Violation { get; set; }

    /// <summary>
    /// The player's new cheat score.
    /// </summary>
    public int NewCheatScore { get; set; }

    /// <summary>
    /// The player's new cheat status.
    /// </summary>
    public CheatStatus NewStatus { get; set; }
}

/// <summary>
/// Payload containing sabotage start information.
/// </summary>
public class SabotageStartedPayload
{
    /// <summary>
    /// The unique identifier of the sabotage.
    /// </summary>
    public required string SabotageId { get; set; }

    /// <summary>
    /// The type of sabotage.
    /// </summary>
    public SabotageType Type { get; set; }

    /// <summary>
    /// The player who initiated the sabotage.
    /// </summary>
    public required string InitiatorId { get; set; }

    /// <summary>
    /// The deadline for the sabotage (null if not applicable).
    /// </summary>
    public DateTime? Deadline { get; set; }

    /// <summary>
    /// All repair stations for this sabotage.
    /// </summary>
    public List<RepairStationInfo> RepairStations { get; set; } = new();

    /// <summary>
    /// Number of repair stations that must be repaired simultaneously.
    /// </summary>
    public int RequiredSimultaneousRepairs { get; set; }
}

/// <summary>
/// Information about a repair station.
/// </summary>
public class RepairStationInfo
{
    /// <summary>
    /// The unique identifier of the station.
    /// </summary>
    public required string StationId { get; set; }

    /// <summary>
    /// The display name of the station.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// The location of the station.
    /// </summary>
    public Position Location { get; set; } = new();

    /// <summary>
    /// Time required to repair in milliseconds.
    /// </summary>
    public int RepairDurationMs { get; set; }
}

/// <summary>
/// Payload containing repair started information.
/// </summary>
public class RepairStartedPayload
{
    /// <summary>
    /// The ID of the sabotage being repaired.
    /// </summary>
    public required string SabotageId { get; set; }

    /// <summary>
    /// The ID of the repair station.
    /// </summary>
    public required string StationId { get; set; }

    /// <summary>
    /// The player performing the repair.
    /// </summary>
    public required string PlayerId { get; set; }
}

/// <summary>
/// Payload containing repair stopped information.
/// </summary>
public class RepairStoppedPayload
{
    /// <summary>
    /// The ID of the sabotage being repaired.
    /// </summary>
    public required string SabotageId { get; set; }

    /// <summary>
    /// The ID of the repair station.
    /// </summary>
    public required string StationId { get; set; }

    /// <summary>
    /// The player who stopped repairing.
    /// </summary>
    public required string PlayerId { get; set; }
}

/// <summary>
/// Payload containing repair progress information.
/// </summary>
public class RepairProgressPayload
{
    /// <summary>
    /// The ID of the sabotage being repaired.
    /// </summary>
    public required string SabotageId { get; set; }

    /// <summary>
    /// The ID of the repair station.
    /// </summary>
    public required string StationId { get; set; }

    /// <summary>
    /// The player performing the repair.
    /// </summary>
    public required string PlayerId { get; set; }

    /// <summary>
    /// Repair progress so far in milliseconds.
    /// </summary>
    public int ProgressMs { get; set; }

    /// <summary>
    /// Time required to complete the repair in milliseconds.
    /// </summary>
    public int RequiredMs { get; set; }
}

/// <summary>
/// Payload containing sabotage repaired information.
/// </summary>
public class SabotageRepairedPayload
{
    /// <summary>
    /// The ID of the sabotage.
    /// </summary>
    public required string SabotageId { get; set; }

    /// <summary>
    /// The type of sabotage that was repaired.
    /// </summary>
    public SabotageType Type { get; set; }

    /// <summary>
    /// The players who participated in the repair.
    /// </summary>
    public List<string> RepairerIds { get; set; } = new();
}

/// <summary>
/// Payload containing meltdown triggered information.
/// </summary>
public class SabotageMeltdownPayload
{
    /// <summary>
    /// The ID of the sabotage that triggered meltdown.
    /// </summary>
    public required string SabotageId { get; set; }
}

/// <summary>
/// Complete lobby state information.
/// </summary>
public class LobbyState
{
    /// <summary>
    /// The ID of this lobby.
    /// </summary>
    public required string LobbyId { get; set; }

    /// <summary>
    /// The join code for this lobby.
    /// </summary>
    public required string JoinCode { get; set; }

    /// <summary>
    /// The ID of the owner player (already included in Players with IsOwner=true).
    /// </summary>
    public string? OwnerId { get; set; }

    /// <summary>
    /// The current game phase.
    /// </summary>
    public GamePhase Phase { get; set; }

    /// <summary>
    /// All players in the lobby.
    /// </summary>
    public List<PlayerInfo> Players { get; set; } = new();

    /// <summary>
    /// The center of the play area.
    /// </summary>
    public Position? PlayAreaCenter { get; set; }

    /// <summary>
    /// The radius of the play area in meters.
    /// </summary>
    public double PlayAreaRadius { get; set; }

    /// <summary>
    /// The configured number of impostors.
    /// </summary>
    public int ImpostorCount { get; set; }

    /// <summary>
    /// Whether the lobby has a password.
    /// </summary>
    public bool HasPassword { get; set; }

    /// <summary>
    /// The creation timestamp.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// The map of the play area (null until it has been loaded).
    /// </summary>
    public MapDataPayload? MapData { get; set; }

    /// <summary>
    /// Whether the map is ready for the clients.
    /// </summary>
    public bool MapDataReady { get; set; }
}

/// <summary>
/// Information about a player in the lobby.
/// </summary>
public class PlayerInfo
{
    /// <summary>
    /// The player's unique identifier.
    /// </summary>
    public required string ClientUuid { get; set; }

    /// <summary>
    /// The player's display name.
    /// </summary>
    public required string DisplayName { get; set; }

    /// <summary>
    /// Whether this player is the lobby owner.
    /// </summary>
    public bool IsOwner { get; set; }

    /// <summary>
    /// Whether this player is ready to start.
    /// </summary>
    public bool IsReady { get; set; }

    /// <summary>
    /// The current player state.
    /// </summary>
    public PlayerState State { get; set; }
}

public class LobbySnapshot
{
    /// <summary>
    /// The ID of this lobby.
    /// </summary>
    public required string LobbyId { get; set; }

    /// <summary>
    /// The last event ID included in this snapshot.
    /// </summary>
    public long LastEventId { get; set; }

    /// <summary>
    /// When this snapshot was created.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary> 
    /// Checksum of the game state for integrity verification.
    /// </summary>
    public required string Checksum { get; set; }

    /// <summary>
    /// The current game phase.
    /// </summary>
    public GamePhase Phase { get; set; }

    /// <summary>
    /// All players in the lobby with their current state.
    /// </summary>
    public List<Player> Players { get; set; } = new();

    /// <summary>
    /// All bodies in the game.
    /// </summary>
    public List<Body> Bodies { get; set; } = new();

    /// <summary>
    /// All tasks in the game (for crew).
    /// </summary>
    public List<GameTask> Tasks { get; set; } = new();

    /// <summary>
    /// The current meeting (null if no meeting).
    /// </summary>
    public Meeting? CurrentMeeting { get; set; }

    /// <summary>
    /// The center of the play area.
    /// </summary> 
    public Position? PlayAreaCenter { get; set; }

    /// <summary>
    /// The radius of the play area.
    /// </summary> 
    public double PlayAreaRadius { get; set; }

    /// <summary>
    /// Number of impostors configured for this game.
    /// </summary>
    public int ImpostorCount { get; set; }

    /// <summary>
    /// Tie policy for voting.
    /// </summary>
    public TiePolicy TiePolicy { get; set; }
}

/// <summary>
/// Client-facing copy of the map data (without the server-only reachable positions).
/// </summary>
public class MapDataPayload
{
    public Position Center { get; set; }
    public double RadiusMeters { get; set; }
    public List<MapBuilding> Buildings { get; set; } = new();
    public List<MapPathway> Pathways { get; set; } = new();
    public List<MapArea> Areas { get; set; } = new();
    public List<MapPOI> PointsOfInterest { get; set; } = new();

    /// <summary>
    /// Copies the client-facing parts of the map data.
    /// </summary>
    public static MapDataPayload FromMapData(MapData mapData) => new()
    {
        Center = mapData.Center,
        RadiusMeters = mapData.RadiusMeters,
        Buildings = mapData.Buildings,
        Pathways = mapData.Pathways,
        Areas = mapData.Areas,
        PointsOfInterest = mapData.PointsOfInterest
    };
}

/// <summary>
/// Payload sent when the game enters the loading phase.
/// </summary>
public class GameStartingPayload
{
    public string? Message { get; set; }
}

/// <summary>
/// Payload carrying the map data to all players.
/// </summary>
public class MapDataReadyPayload
{
    public MapDataPayload? MapData { get; set; }
    public Position PlayAreaCenter { get; set; }
    public double PlayAreaRadius { get; set; }
}

/// <summary>
/// Payload sent when a player confirms receiving the map data.
/// </summary>
public class PlayerMapDataReceivedPayload
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public int PlayersReady { get; set; }
    public int TotalPlayers { get; set; }
}

/// <summary>
/// Payload sent when a player arrives at the meeting location.
/// </summary>
public class PlayerArrivedAtMeetingPayload
{
    public required string ClientUuid { get; set; }
    public required string MeetingId { get; set; }
}
