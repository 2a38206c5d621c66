#nullable disable
using System;
using System.Net.WebSockets;

namespace DraneZa.Server;

/// <summary>
/// Represents an active admin session with its last activity timestamp.
/// </summary>
public class AdminSession
{
    public DateTime LastActivity { get; set; }
}

/// <summary>
/// Represents a spectator connection for real-time data streaming.
/// </summary>
public class SpectatorConnection
{
    public required System.Net.WebSockets.WebSocket WebSocket { get; set; }
    public required string LobbyId { get; set; }
    public required string SessionId { get; set; }
}
