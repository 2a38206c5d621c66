namespace DraneZa.Server;

/// <summary>
/// Připojené WebSocket spojení klienta
/// </summary>
public class ClientConnection
{
    public required string ClientUuid { get; set; }
    
    /// <summary>
    /// Odesílací funkce pro zprávy
    /// </summary>
    public required Func<Message, Task> SendAsync { get; set; }
}
