using System.Text.Json;

namespace DraneZa.Server;

/// <summary>
/// JSON serializer/deserializer for game messages using polymorphic type discrimination.
/// </summary>
public static class MessageSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        UnknownTypeHandling = System.Text.Json.Serialization.JsonUnknownTypeHandling.JsonElement,
        Converters = { new RemoteMessage.Converter(), new Payload.Converter() }
    };

    /// <summary>
    /// Serializes a game message to JSON for transmission.
    /// </summary>
    public static byte[] Serialize(Message msg)
    {
        return JsonSerializer.SerializeToUtf8Bytes(msg, Options);
    }

    /// <summary>
    /// Serializes a game event to JSON for transmission.
    /// </summary>
    public static byte[] Serialize(GameEvent evt)
    {
        return JsonSerializer.SerializeToUtf8Bytes(evt, Options);
    }

    /// <summary>
    /// Deserializes JSON bytes into a game message.
    /// </summary>
    public static Message? Deserialize(ReadOnlySpan<byte> data)
    {
        return JsonSerializer.Deserialize<Message?>(data, Options);
    }

    /// <summary>
    /// Deserializes JSON bytes into a game event.
    /// </summary>
    public static GameEvent? DeserializeEvent(ReadOnlySpan<byte> data)
    {
        return JsonSerializer.Deserialize<GameEvent?>(data, Options);
    }
}
