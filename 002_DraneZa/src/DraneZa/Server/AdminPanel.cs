/*
 * Serves a small admin web panel over HttpListener. HandleRequestAsync matches GET paths to
 * handlers that write the embedded page, stylesheet or script, write JSON snapshots of lobbies,
 * sessions, status and events, or upgrade /ws/lobby to a spectator WebSocket. Each JSON handler
 * copies shared state while holding _lock, then serializes and writes only after releasing it. A
 * spectator socket stays in _spectators, keyed by sessionId, while its receive loop runs. An
 * exception from any handler is logged and, where the response can still be changed, answered with
 * 500.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

// ReSharper disable InconsistentNaming

namespace DraneZa.Server;

public partial class AdminPanel
{
    /// <summary>
    /// Entry point for every admin request; each branch writes and closes its own response, so
    /// nothing runs after the if chain.
    /// </summary>
    public async Task HandleRequestAsync(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;

        try
        {
            // Serve static files
            if (request is { HttpMethod: "GET", Url.AbsolutePath: "/" or "/index.html" })
            {
                await ServeHtmlAsync(response);
            }
            else if (request is { HttpMethod: "GET", Url.AbsolutePath: "/styles.css" })
            {
                await ServeCssAsync(response);
            }
            else if (request is { HttpMethod: "GET", Url.AbsolutePath: "/admin.js" })
            {
                await ServeJavaScriptAsync(response);
            }
            else if (request is { HttpMethod: "GET", Url.AbsolutePath: "/api/lobbies" })
            {
                await ServeLobbiesAsync(response);
            }
            else if (request is { HttpMethod: "GET", Url.AbsolutePath: "/api/sessions" })
            {
                await ServeSessionsAsync(response);
            }
            else if (request is { HttpMethod: "GET", Url.AbsolutePath: "/api/status" })
            {
                await ServeStatusAsync(response);
            }
            else if (request is { HttpMethod: "GET", Url.AbsolutePath: "/api/events" })
            {
                await ServeEventsAsync(response);
            }
            else if (request is { HttpMethod: "GET", Url.AbsolutePath: "/ws/lobby" })
            {
                await HandleLobbyWebSocketAsync(context);
            }
            else
            {
                // Any other path, and any method other than GET on a known path, gets 404; for
                // example POST /api/status lands here.
                response.StatusCode = (int)HttpStatusCode.NotFound;
                response.Close();
            }
        }
        catch (Exception ex)
        {
            // Catches failures from any handler, such as a null _adminServer or a client that went
            // away while the body was being written.
            logger.LogError(ex, "Error handling admin panel request");

            // Setting the status can itself throw when headers were already sent or the response
            // was closed, so that second failure is only logged as a warning.
            try
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.Close();
            }
            catch
            {
                logger.LogWarning("Unable to close response due to prior exception");
            }
        }
    }

    private async Task HandleLobbyWebSocketAsync(HttpListenerContext context)
    {
        string? lobbyId = context.Request.QueryString["lobbyId"];
        string? sessionId = context.Request.QueryString["sessionId"];

        // Both query values are required; a missing or empty one gets 400 before any WebSocket
        // handshake takes place.
        if (string.IsNullOrEmpty(lobbyId) || string.IsNullOrEmpty(sessionId))
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            context.Response.Close();
            return;
        }

        // Completes the upgrade with no subprotocol; from here on the connection is driven through
        // the socket, and this method never closes the HTTP response.
        HttpListenerWebSocketContext wsContext = await context.AcceptWebSocketAsync(null);
        WebSocket webSocket = wsContext.WebSocket;

        lock (_lock)
        {
            // The indexer replaces any earlier entry with the same sessionId instead of throwing,
            // as Add would.
            _spectators[sessionId] = new SpectatorConnection
            {
                WebSocket = webSocket,
                LobbyId = lobbyId,
                SessionId = sessionId
            };
        }

        logger.LogInformation("Spectator WebSocket connected: SessionId {SessionId}, LobbyId {LobbyId}",
            sessionId, lobbyId);

        // The initial LobbyState message is sent only when the lobby exists; an unknown lobbyId
        // still leaves the socket open and registered.
        if (_adminServer.Lobbies.TryGetValue(lobbyId, out LobbyActor? lobby))
        {
            await SendToWebSocket(webSocket, new
            {
                type = "LobbyState",
                lobby = BuildLobbyInfo(lobby)
            });
        }

        // Keep connection alive
        while (webSocket.State == WebSocketState.Open)
        {
            // Incoming data is read and thrown away, so the loop only waits for the peer to
            // finish. After a close frame the state leaves Open, and a dropped connection raises
            // WebSocketException; either one ends the loop.
            try
            {
                // Wait for close or any message
                byte[] buffer = new byte[1024];
                // A message longer than 1024 bytes arrives over several reads, which changes
                // nothing because the content is ignored.
                await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                // Cancelled, check if still open
                if (webSocket.State != WebSocketState.Open)
                    break;
            }
            catch (WebSocketException)
            {
                // Connection closed
                break;
            }
        }

        // Reached when the loop ends through its condition or a break; an exception of any other
        // type leaves the method before this point.
        lock (_lock)
        {
            _spectators.Remove(sessionId);
        }

        logger.LogInformation("Spectator WebSocket disconnected: SessionId {SessionId}", sessionId);
    }
    /// <summary>
    /// Guards _sessions, _spectators and _events, and the reads of _adminServer state made by the
    /// JSON handlers.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Dereferenced by every API handler, so it has to be assigned before requests arrive; null!
    /// only suppresses the nullable warning.
    /// </summary>
    private DraneZaServer _adminServer = null!;

    /// <summary>
    /// Encodes the embedded page to UTF-8 and sets Content-Length before writing; closing the
    /// output stream ends the response.
    /// </summary>
    private async Task ServeHtmlAsync(HttpListenerResponse response)
    {
        response.ContentType = "text/html";
        response.ContentEncoding = Encoding.UTF8;

        byte[] buffer = await Task.Run(() => Encoding.UTF8.GetBytes(AdminResources.Html));

        // Uses the byte length, not the string length, because a non-ASCII character takes two to
        // four bytes in UTF-8.
        response.ContentLength64 = buffer.Length;
        response.StatusCode = 200;
        await response.OutputStream.WriteAsync(buffer);
        response.OutputStream.Close();
    }

    /// <summary>
    /// Same steps as ServeHtmlAsync, with the stylesheet and a text/css type.
    /// </summary>
    private async Task ServeCssAsync(HttpListenerResponse response)
    {
        response.ContentType = "text/css";
        response.ContentEncoding = Encoding.UTF8;

        byte[] buffer = await Task.Run(() => Encoding.UTF8.GetBytes(AdminResources.Css));

        response.ContentLength64 = buffer.Length;
        response.StatusCode = 200;
        await response.OutputStream.WriteAsync(buffer);
        response.OutputStream.Close();
    }

    /// <summary>
    /// Same steps again, with the script sent as application/javascript.
    /// </summary>
    private async Task ServeJavaScriptAsync(HttpListenerResponse response)
    {
        response.ContentType = "application/javascript";
        response.ContentEncoding = Encoding.UTF8;

        byte[] buffer = await Task.Run(() => Encoding.UTF8.GetBytes(AdminResources.JavaScript));

        response.ContentLength64 = buffer.Length;
        response.StatusCode = 200;
        await response.OutputStream.WriteAsync(buffer);
        response.OutputStream.Close();
    }

    private async Task ServeLobbiesAsync(HttpListenerResponse response)
    {
        object[] lobbies;
        lock (_lock)
        {
            // BuildLobbyInfo runs inside the lock, so the array is a fixed copy by the time it is
            // serialized.
            lobbies = _adminServer.Lobbies.Values.Select(BuildLobbyInfo).ToArray();
        }

        await ServeJsonResponseAsync(response, new { lobbies });
    }

    private async Task ServeSessionsAsync(HttpListenerResponse response)
    {
        AdminSession[] sessions;
        lock (_lock)
        {
            // ToArray copies the references, so the session objects themselves are serialized
            // after the lock is released.
            sessions = _sessions.Values.ToArray();
        }

        await ServeJsonResponseAsync(response, new { sessions });
    }

    private async Task ServeStatusAsync(HttpListenerResponse response)
    {
        object status;
        lock (_lock)
        {
            // totalPlayers adds up the session count of each lobby's Snapshot; for lobbies with 3
            // and 4 sessions it is 7. Uptime is measured from ServerStartTime against the UTC
            // clock.
            status = new
            {
                uptime = FormatUptime(DateTime.UtcNow - _adminServer.ServerStartTime),
                tickRate = _adminServer.ServerConfig.TickMs,
                packetsPerSecond = _adminServer.PacketsPerSecond,
                totalPackets = _adminServer.TotalPackets,
                activeGames = _adminServer.Lobbies.Count,
                totalPlayers = _adminServer.Lobbies.Values.Sum(l => l.Snapshot().Sessions.Count())
            };
        }

        await ServeJsonResponseAsync(response, status);
    }

    private async Task ServeEventsAsync(HttpListenerResponse response)
    {
        EventEntry[] events;
        lock (_lock)
        {
            // Returns every stored event in list order, with no paging or limit.
            events = _events.ToArray();
        }

        await ServeJsonResponseAsync(response, new { events });
    }

    /// <summary>
    /// Writes any object as camelCase JSON, so a property LobbyId becomes lobbyId, the casing
    /// admin.js reads. The CORS headers let a page from any origin call these endpoints.
    /// </summary>
    private async Task ServeJsonResponseAsync(HttpListenerResponse response, object data)
    {
        response.ContentType = "application/json";
        response.ContentEncoding = Encoding.UTF8;
        response.Headers.Add("Access-Control-Allow-Origin", "*");
        response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

        string json = JsonSerializer.Serialize(data, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        byte[] buffer = Encoding.UTF8.GetBytes(json);

        response.ContentLength64 = buffer.Length;
        response.StatusCode = 200;
        await response.OutputStream.WriteAsync(buffer);
        response.OutputStream.Close();
    }

    /// <summary>
    /// TotalHours is truncated and does not wrap at 24, so 1 day, 2 hours, 5 minutes and 7 seconds
    /// prints as 26h 5m 7s.
    /// </summary>
    private static string FormatUptime(TimeSpan uptime)
    {
        return $"{(int)uptime.TotalHours}h {uptime.Minutes}m {uptime.Seconds}s";
    }

    private async Task SendToWebSocket(WebSocket ws, object data)
    {
        // Silently skips a socket that is no longer Open.
        if (ws.State != WebSocketState.Open) return;

        // Default serializer options keep member names as written, so the anonymous object's type
        // and lobby keys stay lowercase; the whole payload goes out as one text frame.
        string json = JsonSerializer.Serialize(data);
        byte[] buffer = Encoding.UTF8.GetBytes(json);

        await ws.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text,
            true, CancellationToken.None);
    }
}

/// <summary>
/// Session record held in _sessions and returned in full by /api/sessions.
/// </summary>
public class AdminSession
{
    public DateTime LastActivity { get; set; }
}

/// <summary>
/// One entry for each spectator socket accepted on /ws/lobby, stored in _spectators under its
/// SessionId.
/// </summary>
public class SpectatorConnection
{
    public required WebSocket WebSocket { get; set; }
    public required string LobbyId { get; set; }
    public required string SessionId { get; set; }
}
