/*
 * Defines the JSON message contracts passed between client and server. Every message derives from
 * Message, whose get-only Type returns a fixed name per subclass and is written under "type"
 * together with the client sequence number and an optional action id. The classes fall into
 * handshake, lobby, position, game action, sync, reconnect, acknowledgment, error and sabotage
 * groups. Properties with initializers keep those defaults when a field is absent from the
 * incoming JSON. MessageType holds a few more message names as constants.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraneZa.Server;

// Base message class
public abstract class Message
{
    /// <summary>
    /// The value comes from the concrete class, never from the JSON, because a get-only property
    /// cannot be set during deserialization.
    /// </summary>
    [JsonPropertyName("type")]
    public abstract string Type { get; }
    
    /// <summary>
    /// An int that reads as 0 when the sender leaves it out.
    /// </summary>
    [JsonPropertyName("clientSeq")]
    public int ClientSeq { get; set; }
    
    [JsonPropertyName("actionId")]
    public string? ActionId { get; set; }
}

// Handshake messages
public class ClientHello : Message
{
    public override string Type => "ClientHello";
    /// <summary>
    /// A client that omits the version is treated as sending "1.0".
    /// </summary>
    public string ProtocolVersion { get; set; } = "1.0";
    /// <summary>
    /// With System.Text.Json, deserialization throws when a required member is missing from the
    /// JSON.
    /// </summary>
    public required string ClientUuid { get; set; }
    public string? DisplayName { get; set; }
}

public class ServerHello : Message
{
    public override string Type => "ServerHello";
    /// <summary>
    /// The RSA public key is carried as PEM text.
    /// </summary>
    public required string RsaPublicKeyPem { get; set; }
    public required string ServerId { get; set; }
}

public class KeyExchange : Message
{
    public override string Type => "KeyExchange";
    /// <summary>
    /// The session key and the IV are both sent as encrypted strings rather than raw bytes.
    /// </summary>
    public required string EncryptedSessionKey { get; set; }
    public required string EncryptedIV { get; set; }
}

public class KeyExchangeAck : Message
{
    public override string Type => "KeyExchangeAck";
    public string Status { get; set; } = "Ready";
}

// Lobby messages
public class CreateLobby : Message
{
    public override string Type => "CreateLobby";
    public string? Password { get; set; }
    public Position? PlayAreaCenter { get; set; }
    /// <summary>
    /// Unless the client sets them, a lobby gets a radius of 100.0, one impostor and five tasks,
    /// and PlayAreaCenter stays null.
    /// </summary>
    public double PlayAreaRadius { get; set; } = 100.0;
    public int ImpostorCount { get; set; } = 1;
    public int TaskCount { get; set; } = 5;
}

public class CreateLobbyResponse : Message
{
    public override string Type => "CreateLobbyResponse";
    /// <summary>
    /// JoinCode, LobbyId, Error and LobbyState are nullable, so a response can leave out whichever
    /// fields do not apply.
    /// </summary>
    public bool Success { get; set; }
    public string? JoinCode { get; set; }
    public string? LobbyId { get; set; }
    public string? Error { get; set; }
    public LobbyState? LobbyState { get; set; }
}

public class JoinLobby : Message
{
    public override string Type => "JoinLobby";
    public required string JoinCode { get; set; }
    public string? Password { get; set; }
}

public class JoinLobbyResponse : Message
{
    public override string Type => "JoinLobbyResponse";
    public bool Success { get; set; }
    public string? LobbyId { get; set; }
    public string? Error { get; set; }
    public LobbyState LobbyState { get; set; }
}

public class LeaveLobby : Message
{
    public override string Type => "LeaveLobby";
}

public class KickPlayer : Message
{
    public override string Type => "KickPlayer";
    public required string TargetClientUuid { get; set; }
}

public class StartGame : Message
{
    public override string Type => "StartGame";
}

// Location tracking
public class UpdatePosition : Message
{
    public override string Type => "UpdatePosition";
    /// <summary>
    /// Starts as a new Position, so Position is not null even when the field is absent.
    /// </summary>
    public Position Position { get; set; } = new();
}

public class PositionBroadcast : Message
{
    public override string Type => "PositionBroadcast";
    /// <summary>
    /// Each entry pairs a client id with that player's position and state.
    /// </summary>
    public List<PlayerPositionInfo> Players { get; set; } = new();
}

public class PlayerPositionInfo
{
    public required string ClientUuid { get; set; }
    public Position Position { get; set; } = new();
    public PlayerState State { get; set; }
}

// Game actions
public class KillAttempt : Message
{
    public override string Type => "KillAttempt";
    public required string TargetClientUuid { get; set; }
}

public class ReportBody : Message
{
    public override string Type => "ReportBody";
    public required string BodyId { get; set; }
}

public class CallEmergencyMeeting : Message
{
    public override string Type => "CallEmergencyMeeting";
}

public class CastVote : Message
{
    public override string Type => "CastVote";
    public string? TargetClientUuid { get; set; } // null or "SKIP" means skip
}

public class TaskStart : Message
{
    public override string Type => "TaskStart";
    public required string TaskId { get; set; }
}

public class TaskProgress : Message
{
    public override string Type => "TaskProgress";
    public required string TaskId { get; set; }
    /// <summary>
    /// The step number within the task named by TaskId.
    /// </summary>
    public int Step { get; set; }
}

public class TaskComplete : Message
{
    public override string Type => "TaskComplete";
    public required string TaskId { get; set; }
}

// Sync messages
public class Ping : Message
{
    public override string Type => "Ping";
    public long ClientTime { get; set; }
}

public class Pong : Message
{
    public override string Type => "Pong";
    /// <summary>
    /// ClientTime is returned next to ServerTime, so the client can compare it with its own clock
    /// when the Pong arrives.
    /// </summary>
    public long ClientTime { get; set; }
    public long ServerTime { get; set; }
}

public class Reconnect : Message
{
    public override string Type => "Reconnect";
    public required string LobbyId { get; set; }
    /// <summary>
    /// LastEventId tells the server which events the client already has.
    /// </summary>
    public long LastEventId { get; set; }
}

public class ReconnectResponse : Message
{
    public override string Type => "ReconnectResponse";
    public bool Success { get; set; }
    public string? Error { get; set; }
    public LobbySnapshot? Snapshot { get; set; }
    /// <summary>
    /// Starts empty, so a response that lists no missed events still carries a list.
    /// </summary>
    public List<GameEvent> MissedEvents { get; set; } = new();
}

// Acknowledgment
public class Ack : Message
{
    public override string Type => "Ack";
    /// <summary>
    /// AckedSeq names the sequence number that this Ack answers.
    /// </summary>
    public int AckedSeq { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
}

// Error
public class ErrorMessage : Message
{
    /// <summary>
    /// The wire name "Error" differs from the class name ErrorMessage.
    /// </summary>
    public override string Type => "Error";
    public required string ErrorCode { get; set; }
    public required string ErrorText { get; set; }
}

// Sabotage messages
public class StartSabotage : Message
{
    public override string Type => "StartSabotage";
    public SabotageType SabotageType { get; set; }
    public Position? TargetLocation { get; set; } // For BodyReport - location to send as fake info
}

public class ActivateRepairStation : Message
{
    public override string Type => "ActivateRepairStation";
    /// <summary>
    /// StationId picks the repair station to activate.
    /// </summary>
    public required string StationId { get; set; }
}

public class MapDataReceived : Message
{
    /// <summary>
    /// Carries only the base fields.
    /// </summary>
    public override string Type => "MapDataReceived";
}

public class ReturnToLobby : Message
{
    /// <summary>
    /// Carries only the base fields.
    /// </summary>
    public override string Type => "ReturnToLobby";
}

// Message type names read by the API models (keys of MessageSerializer's table)
public static class MessageType
{
    /// <summary>
    /// Names with no message class in this file, kept as constants so code can refer to them
    /// without repeating the strings.
    /// </summary>
    public const string Event = "GameEvent";
    public const string DeactivateRepairStation = "DeactivateRepairStation";
}
