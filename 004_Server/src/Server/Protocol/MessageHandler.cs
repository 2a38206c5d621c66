// ============================================================================
// Server/Protocol/MessageHandler.cs
// Serializace a deserializace zpráv
// ============================================================================
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DraneZa.Server;

/// <summary>
/// Serializuje a deserializuje zprávy pro komunikaci přes WebSocket
/// </summary>
public static class MessageSerializer
{
    /// <summary>
    /// This table maps the JSON "type" string to the concrete class to deserialize into. A message
    /// class that is not listed here is never received, because Deserialize returns null for it.
    /// The keys are matched case-sensitively, and "Error" maps to ErrorMessage, so a wire name can
    /// differ from its class name.
    /// </summary>
    private static readonly Dictionary<string, Type> MessageTypes = new()
    {
        // Připojení
        ["ClientHello"] = typeof(ClientHello),
        ["ServerHello"] = typeof(ServerHello),
        ["KeyExchange"] = typeof(KeyExchange),
        ["KeyExchangeAck"] = typeof(KeyExchangeAck),
        
        // Lobby
        ["CreateLobby"] = typeof(CreateLobby),
        ["CreateLobbyResponse"] = typeof(CreateLobbyResponse),
        ["JoinLobby"] = typeof(JoinLobby),
        ["JoinLobbyResponse"] = typeof(JoinLobbyResponse),
        ["LeaveLobby"] = typeof(LeaveLobby),
        ["KickPlayer"] = typeof(KickPlayer),
        ["StartGame"] = typeof(StartGame),
        ["ReturnToLobby"] = typeof(ReturnToLobby),
        
        // Hra
        ["MapDataReceived"] = typeof(MapDataReceived),
        ["UpdatePosition"] = typeof(UpdatePosition),
        ["PositionBroadcast"] = typeof(PositionBroadcast),
        ["KillAttempt"] = typeof(KillAttempt),
        ["ReportBody"] = typeof(ReportBody),
        ["CallEmergencyMeeting"] = typeof(CallEmergencyMeeting),
        ["CastVote"] = typeof(CastVote),
        ["TaskStart"] = typeof(TaskStart),
        ["TaskProgress"] = typeof(TaskProgress),
        ["TaskComplete"] = typeof(TaskComplete),
        
        // Síť
        ["Ping"] = typeof(Ping),
        ["Pong"] = typeof(Pong),
        ["Reconnect"] = typeof(Reconnect),
        ["ReconnectResponse"] = typeof(ReconnectResponse),
        ["Ack"] = typeof(Ack),
        ["Error"] = typeof(ErrorMessage),

        // Herní eventy
        ["GameEvent"] = typeof(GameEvent),

        // Sabotáže
        ["StartSabotage"] = typeof(StartSabotage),
        ["ActivateRepairStation"] = typeof(ActivateRepairStation),
        ["DeactivateRepairStation"] = typeof(DeactivateRepairStation)
    
    };

    /// <summary>
    /// Serializuje zprávu do JSON
    /// </summary>
    public static byte[] Serialize(Message msg)
    {
        // Passing msg.GetType() makes the serializer write every property of the runtime subclass,
        // rather than only those declared on Message.
        return JsonSerializer.SerializeToUtf8Bytes(msg, msg.GetType(), JsonOptions.Default);
    }

    /// <summary>
    /// Serializuje herní událost do JSON
    /// </summary>
    public static byte[] Serialize(GameEvent evt)
    {
        // Here the static type GameEvent is used directly as the serialized type.
        return JsonSerializer.SerializeToUtf8Bytes(evt, JsonOptions.Default);
    }

    /// <summary>
    /// Deserializuje zprávu z JSON
    /// </summary>
    public static Message? Deserialize(ReadOnlySpan<byte> data)
    {
        // Nejdřív zjistíme typ zprávy
        using var doc = JsonDocument.Parse(data.ToArray());
        
        // The payload is copied into an array for JsonDocument, and the data is parsed twice: once
        // here to read the discriminator, then again in full below. Invalid JSON throws instead of
        // returning null, and a missing "type" property, matched case-sensitively, returns null.
        if (!doc.RootElement.TryGetProperty("type", out var typeElement))
        {
            return null;
        }

        // GetString returns null for a JSON null, and throws when "type" holds a number or an
        // object.
        string? typeName = typeElement.GetString();
        if (typeName == null || !MessageTypes.TryGetValue(typeName, out var messageType))
        {
            return null;
        }

        // The full payload is bound to the resolved type and cast to Message. For example,
        // {"type":"Ping"} yields a Ping instance.
        return (Message?)JsonSerializer.Deserialize(data, messageType, JsonOptions.Default);
    }

    /// <summary>
    /// Deserializuje herní událost
    /// </summary>
    public static GameEvent? DeserializeEvent(ReadOnlySpan<byte> data)
    {
        // No "type" lookup happens here: any JSON is bound to GameEvent, whatever its "type" value
        // says.
        return JsonSerializer.Deserialize<GameEvent>(data, JsonOptions.Default);
    }
}
