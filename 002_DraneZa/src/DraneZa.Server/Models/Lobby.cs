/*
 * Plain data shapes for lobby state sent to clients. LobbyState, with its PlayerInfo list, is the
 * lighter view. LobbySnapshot carries full Player, Body, GameTask and Meeting objects plus an
 * event position and a checksum.
 */
namespace DraneZa.Server;

/// <summary>
/// Lobby state sent to clients joining.
/// </summary>
public class LobbyState
{
    public required string LobbyId { get; set; }
    public required string JoinCode { get; set; }
    public string? OwnerId { get; set; }
    public GamePhase Phase { get; set; }
    public List<PlayerInfo> Players { get; set; } = new();
    public Position? PlayAreaCenter { get; set; }
    public double PlayAreaRadius { get; set; }
    public int ImpostorCount { get; set; }
    public bool HasPassword { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// MapData may be null whatever MapDataReady says; the two are separate properties, and nothing
    /// in these types keeps them in step.
    /// </summary>
    public MapDataPayload? MapData { get; set; }
    public bool MapDataReady { get; set; }
}

public class PlayerInfo
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public bool IsOwner { get; set; }
    public bool IsReady { get; set; }
    public PlayerState State { get; set; }
}

/// <summary>
/// Full state snapshot for reconnecting clients.
/// </summary>
public class LobbySnapshot
{
    public required string LobbyId { get; set; }
    /// <summary>
    /// LastEventId defaults to zero when unset, while Checksum is required, so a snapshot cannot be
    /// created without one.
    /// </summary>
    public long LastEventId { get; set; }
    public DateTime Timestamp { get; set; }
    public required string Checksum { get; set; }
    
    // Game state
    public GamePhase Phase { get; set; }
    public List<Player> Players { get; set; } = new();
    public List<Body> Bodies { get; set; } = new();
    public List<GameTask> Tasks { get; set; } = new();
    public Meeting? CurrentMeeting { get; set; }
    
    // Settings
    public Position? PlayAreaCenter { get; set; }
    public double PlayAreaRadius { get; set; }
    public int ImpostorCount { get; set; }
    public TiePolicy TiePolicy { get; set; }
}
