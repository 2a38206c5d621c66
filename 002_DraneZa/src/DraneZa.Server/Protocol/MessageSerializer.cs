/*
 * Turns protocol Message and GameEvent objects into UTF-8 JSON and back, using the shared
 * camelCase options in JsonOptions.Default. Before serializing, each Serialize overload writes a
 * CRC-32 of the payload's JSON into the object's Checksum, so the caller's object is changed.
 * Deserializing does not check that checksum.
 */
using System.IO.Hashing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneZa.Server;

/// <summary>
/// Serializes and deserializes protocol messages.
/// </summary>
public static class MessageSerializer
{
    /// <summary>
    /// Serialize a message to bytes (JSON format).
    /// </summary>
    public static byte[] Serialize(Message msg)
    {
        // Compute checksum for payload
        var payloadJson = JsonSerializer.Serialize(msg.Payload, JsonOptions.Default);
        // The checksum covers only the payload's JSON text under these same options, so a receiver
        // must produce identical JSON to get the same value.
        msg.Checksum = ComputeChecksum(payloadJson);
        
        return JsonSerializer.SerializeToUtf8Bytes(msg, JsonOptions.Default);
    }
    
    /// <summary>
    /// Serialize a GameEvent.
    /// </summary>
    public static byte[] Serialize(GameEvent evt)
    {
        var payloadJson = JsonSerializer.Serialize(evt.Payload, JsonOptions.Default);
        evt.Checksum = ComputeChecksum(payloadJson);
        
        return JsonSerializer.SerializeToUtf8Bytes(evt, JsonOptions.Default);
    }
    
    /// <summary>
    /// Deserialize message from bytes.
    /// </summary>
    public static Message? Deserialize(ReadOnlySpan<byte> data)
    {
        // Returns null for a JSON null literal and throws JsonException on malformed input.
        return JsonSerializer.Deserialize<Message>(data, JsonOptions.Default);
    }
    
    /// <summary>
    /// Deserialize GameEvent from bytes.
    /// </summary>
    public static GameEvent? DeserializeEvent(ReadOnlySpan<byte> data)
    {
        return JsonSerializer.Deserialize<GameEvent>(data, JsonOptions.Default);
    }
    
    private static uint ComputeChecksum(string data)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(data);
        return Crc32.HashToUInt32(bytes);
    }
}

public static class JsonOptions
{
    /// <summary>
    /// Default leaves out null properties when writing, while Indented writes them. Both write
    /// enums as camelCase strings; for example, TiePolicy.EjectLowestId becomes "ejectLowestId".
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static readonly JsonSerializerOptions Indented = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}
