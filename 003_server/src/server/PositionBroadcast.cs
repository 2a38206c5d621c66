namespace DraneZa.Server;

using DraneZa.Shared;

/// <summary>
/// Extension methods for Dictionary.
/// </summary>
public static class DictionaryExtensions
{
    public static bool TryRemove<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, out TValue value)
    {
        if (dict.TryGetValue(key, out value))
        {
            dict.Remove(key);
            return true;
        }
        return false;
    }
}

/// <summary>
/// Represents a client connection handle for sending messages.
/// </summary>
public class ClientConnection
{
    public required string ClientUuid { get; set; }
    public required Func<Message, Task> SendAsync { get; set; }
}
