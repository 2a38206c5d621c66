/*
 * Declares AdminPanel's shared state: session records, spectator sockets keyed by session ID, and
 * stored events, all accessed under _lock.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

public partial class AdminPanel
{
    private readonly Dictionary<string, AdminSession> _sessions = [];
    private readonly Dictionary<string, SpectatorConnection> _spectators = [];
    private readonly List<EventEntry> _events = [];
}
