/*
 * Starts a server with an HTTP JSON API on port 8080 and a game TCP listener on port 8081, after
 * it prepares keys, logging, lobby actors, metrics and the database schema. Each HTTP request runs
 * on its own task. HandleRequest adds CORS headers, sends /web/api/ paths to the web handler and
 * matches /api/ paths in a switch, and each handler here writes and closes the response through
 * WriteJsonAsync. The join, create_lobby, leave and reconnect routes all go to HandleMessageAsync,
 * which picks the action from the body's "type" field, not from the URL. Dead connections are
 * cleared by a background loop every 30 seconds and also on demand at /api/cleanup; both paths
 * submit a lobby leave before dropping the registry entry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraneZa.Shared;

namespace DraneZa.Server;

public class Program
{
    /// <summary>
    /// Set when Program's static state is first initialized, in local time, so it marks about when
    /// the process started.
    /// </summary>
    public static DateTime StartTime { get; } = DateTime.Now;
    
    public static async Task Main(string[] args)
    {
        // These services start in this order before either listener starts, so no HTTP request or
        // TCP client can arrive before they are ready.
        RsaKeys.LoadOrGenerate();
        SecurityLogger.Init();
        LobbyRegistry.StartAll();        // start lobby actors (registry and its queue)
        MetricsService.Start();          // start metrics logger
        PersistenceService.EnsureSchema();

        // Cleanup dead connections every 30 seconds
        _ = Task.Run(async () =>
        {
            // The delay comes before the work, so the first sweep runs 30 seconds after startup,
            // not at once.
            while (true)
            {
                await Task.Delay(30_000);
                // The try sits inside the loop, so a failed sweep is only logged and the next
                // sweep still runs; an exception escaping would end this fire-and-forget task with
                // nobody observing it.
                try
                {
                    var removed = ConnectionRegistry.CleanupDead();
                    foreach (var client in removed)
                    {
                        // The lobby gets a LobbyLeave before the registry entry is removed, the
                        // same order HandleCleanupAsync uses.
                        if (client.Lobby != null)
                            client.Lobby.Submit(new LobbyLeave { ClientUuid = client.ClientUuid, Reason = "Dead connection" });
                        ConnectionRegistry.Remove(client.ClientUuid);
                        Console.WriteLine($"[{client.ClientUuid}]: cleaned (dead)");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Cleanup error: {ex.Message}");
                }
            }
        });

        var listener = new System.Net.HttpListener();
        // Both prefixes share one listener; "+" matches any host name on port 8080.
        listener.Prefixes.Add("http://+:8080/api/");
        listener.Prefixes.Add("http://+:8080/web/api/");
        listener.Start();

        // ── Nesneli Internet TCP Sunucu ──
        var tcpListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 8081);
        tcpListener.Start();
        // The accept loop runs on its own task so Main can go on to the blocking HTTP loop below.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Accept errors are swallowed and the loop tries again at once, with no delay.
                try
                {
                    var tcpClient = await tcpListener.AcceptTcpClientAsync();
                    // Each accepted socket gets its own task, so a slow handshake does not hold up
                    // the next accept.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // No cancellation token is passed, so the handshake ends only when it
                            // completes or throws.
                            var client = await NesneliInternetTcpTransport.ConnectAsync(tcpClient, CancellationToken.None);
                            var handler = new NesneliInternetHandler(client);
                            await handler.RunAsync();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"🎮 Oyun TCP hatası: {ex.Message}");
                            // The socket is closed only on failure here; any error from Close
                            // itself is ignored.
                            try { tcpClient.Close(); } catch { }
                        }
                    });
                }
                catch { }
            }
        });
        
        Console.WriteLine("DraneZa Server started on port 8080 (App API: /api/, Web API: /web/api/, Game TCP: 8081)");

        // Main never returns; this loop keeps the process alive and hands each context off without
        // awaiting it.
        while (true)
        {
            var context = await listener.GetContextAsync();
            // Fire-and-forget: her istemci bağlantısı kendi async akış zincirinde işlenir
            _ = Task.Run(() => HandleRequest(context));
        }
    }

    static async Task HandleRequest(System.Net.HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        // Add CORS headers
        response.Headers.Add("Access-Control-Allow-Origin", "*");
        response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, DELETE, OPTIONS");
        response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

        // A preflight OPTIONS request gets the CORS headers and status 200 with an empty body, and
        // no routing happens.
        if (request.HttpMethod == "OPTIONS")
        {
            response.StatusCode = 200;
            response.Close();
            return;
        }

        try
        {
            if (request.Url!.AbsolutePath.StartsWith("/web/api/"))
            {
                await HandleWebApiAsync(context);
            }
            else if (request.Url!.AbsolutePath.StartsWith("/api/"))
            {
                // App API requests
                var path = request.Url.AbsolutePath.Substring("/api/".Length);

                // The remainder is matched exactly, so "/api/ping" gives "ping", but "/api/ping/"
                // gives "ping/" and falls to the 404 branch.
                switch (path)
                {
                    case "ping":
                        await HandlePingAsync(response);
                        break;
                    case "events":
                        await HandleEventsAsync(request, response);
                        break;
                    case "message":
                        await HandleMessageAsync(request, response);
                        break;
                    case "join":
                        await HandleJoinAsync(request, response);
                        break;
                    case "create_lobby":
                        await HandleCreateLobbyAsync(request, response);
                        break;
                    case "leave":
                        await HandleLeaveAsync(request, response);
                        break;
                    case "reconnect":
                        await HandleReconnectAsync(request, response);
                        break;
                    case "cleanup":
                        await HandleCleanupAsync(response);
                        break;
                    default:
                        response.StatusCode = 404;
                        await WriteJsonAsync(response, new { error = "not found" });
                        break;
                }
            }
            else
            {
                response.StatusCode = 404;
                await WriteJsonAsync(response, new { error = "not found" });
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; the client gets a generic 500 body.
            Console.WriteLine($"Error handling request: {ex.Message}");
            response.StatusCode = 500;
            await WriteJsonAsync(response, new { error = "internal server error" });
        }
    }

    static async Task HandlePingAsync(System.Net.HttpListenerResponse response)
    {
        await WriteJsonAsync(response, new { message = "pong" });
    }

    static async Task HandleEventsAsync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
    {
        // A missing or empty client_uuid in the query string gives 400 before AppApi is called.
        var query = System.Web.HttpUtility.ParseQueryString(request.Url!.Query);
        var clientUuid = query["client_uuid"];

        if (string.IsNullOrEmpty(clientUuid))
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new { error = "client_uuid required" });
            return;
        }

        // The events come back serialized with snake_case property names by WriteJsonAsync.
        var events = AppApi.GetEvents(clientUuid);
        await WriteJsonAsync(response, events);
    }

    static async Task HandleMessageAsync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
    {
        // Only POST is accepted; a GET to any of the message routes gets 405.
        if (request.HttpMethod != "POST")
        {
            response.StatusCode = 405;
            await WriteJsonAsync(response, new { error = "method not allowed" });
            return;
        }

        using var reader = new System.IO.StreamReader(request.InputStream);
        var body = await reader.ReadToEndAsync();
        // An empty or malformed body makes Deserialize throw here, outside the inner try, so
        // HandleRequest answers 500; a root that is not a JSON object makes TryGetProperty throw
        // with the same result.
        var messageData = JsonSerializer.Deserialize<JsonElement>(body);

        if (!messageData.TryGetProperty("type", out var typeElement))
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new { error = "message type required" });
            return;
        }

        // A JSON null type gives null, which matches no case and yields "unknown message type: "
        // with an empty name.
        var messageType = typeElement.GetString();
        
        try
        {
            switch (messageType)
            {
                // Any type ending in "_lobby", such as "create_lobby" or "join_lobby", is read as
                // CreateLobby; "join" does not end in "_lobby", so it still reaches its own case.
                case var _ when messageType?.EndsWith("_lobby") == true:
                    var lobbyMessage = JsonSerializer.Deserialize<CreateLobby>(body)!;
                    // The client is found from the uuid in the body, not from the query string.
                    var client = ConnectionRegistry.GetOrCreateClient(lobbyMessage.ClientUuid);
                    await AppApi.HandleCreateLobbyAsync(client, lobbyMessage);
                    break;

                case "leave":
                    var leaveMessage = JsonSerializer.Deserialize<Leave>(body)!;
                    var leaveClient = ConnectionRegistry.GetOrCreateClient(leaveMessage.ClientUuid);
                    await AppApi.HandleLeaveAsync(leaveClient, leaveMessage);
                    break;

                case "join":
                    var joinMessage = JsonSerializer.Deserialize<JoinLobby>(body)!;
                    var joinClient = ConnectionRegistry.GetOrCreateClient(joinMessage.ClientUuid);
                    await AppApi.HandleJoinLobbyAsync(joinClient, joinMessage);
                    break;

                case "reconnect":
                    var reconnectMessage = JsonSerializer.Deserialize<Reconnect>(body)!;
                    var reconnectClient = ConnectionRegistry.GetOrCreateClient(reconnectMessage.ClientUuid);
                    await AppApi.HandleReconnectAsync(reconnectClient, reconnectMessage);
                    break;

                default:
                    response.StatusCode = 400;
                    await WriteJsonAsync(response, new { error = $"unknown message type: {messageType}" });
                    // Return skips the "ok" reply, because the error response has already been
                    // written and closed.
                    return;
            }

            // "ok" is sent only after the AppApi call has finished without throwing.
            await WriteJsonAsync(response, new { status = "ok" });
        }
        catch (Exception ex)
        {
            // This catch returns the exception text itself with 500, unlike the generic text in
            // HandleRequest.
            response.StatusCode = 500;
            await WriteJsonAsync(response, new { error = ex.Message });
        }
    }

    /// <summary>
    /// The route is not checked against the body, so POST /api/join with type "leave" performs a
    /// leave; the other three wrappers behave the same way.
    /// </summary>
    static async Task HandleJoinAsync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
    {
        await HandleMessageAsync(request, response);
    }

    static async Task HandleCreateLobbyAsync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
    {
        await HandleMessageAsync(request, response);
    }

    static async Task HandleLeaveAsync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
    {
        await HandleMessageAsync(request, response);
    }

    static async Task HandleReconnectAsync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
    {
        await HandleMessageAsync(request, response);
    }

    /// <summary>
    /// Runs the same sweep as the background loop but at once, for any HTTP method, and always
    /// replies "cleaned" even when no client was removed.
    /// </summary>
    static async Task HandleCleanupAsync(System.Net.HttpListenerResponse response)
    {
        var removed = ConnectionRegistry.CleanupDead();
        foreach (var client in removed)
        {
            // Remove from lobby if in one
            if (client.Lobby != null)
            {
                client.Lobby.Submit(new LobbyLeave
                {
                    ClientUuid = client.ClientUuid,
                    Reason = "Connection cleanup"
                });
            }
            
            ConnectionRegistry.Remove(client.ClientUuid);
            Console.WriteLine($"[{client.ClientUuid}]: leaved (cleaned)");
        }

        await WriteJsonAsync(response, new { status = "cleaned" });
    }

    /// <summary>
    /// Closes the response, so it must be the last write on a request; a second call on the same
    /// response would write to a closed stream.
    /// </summary>
    static async Task WriteJsonAsync(System.Net.HttpListenerResponse response, object data)
    {
        response.ContentType = "application/json";
        // The naming policy also renames anonymous-type members: a ClientUuid property becomes
        // "client_uuid", while "error" stays as it is.
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
        await response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(json));
        response.Close();
    }
}

/// <summary>
/// Per-client state read by both cleanup paths: the uuid is the registry key, and Lobby tells them
/// whether a leave must be submitted first.
/// </summary>
internal class ConnectedClient
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public required string Endpoint { get; set; }
    public SessionCrypto? Session { get; set; }
    public System.Net.Sockets.NetworkStream? Stream { get; set; }
    /// <summary>
    /// Null when the client is in no lobby; both cleanup paths check this before calling Submit.
    /// </summary>
    public LobbyActor? Lobby { get; set; }
    /// <summary>
    /// Get-only and created once per client, so every lock statement on this client uses the same
    /// object.
    /// </summary>
    public object SendLock { get; } = new();
}
