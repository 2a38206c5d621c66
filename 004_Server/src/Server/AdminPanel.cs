/*
 * Runs a password-protected web admin interface on top of HttpListener. HandleRequestAsync routes
 * each request by path: the login POST and three embedded static assets are served without a
 * session, and every other path needs a valid session cookie. Sessions are held in memory, keyed
 * by a random id, refreshed on each validated request and dropped after eight idle hours. The JSON
 * endpoints read lobby and player state from LobbyManager, change a few ServerConfig values in
 * place, and kick players or broadcast messages. Two WebSocket endpoints push a lobby snapshot
 * every 200 ms and server stats every second, and spectator sockets are tracked so that both
 * status views can report how many are open.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Web-based Admin Panel for DraneZa Game Server.
/// Provides real-time monitoring and control via web interface.
/// </summary>
public class AdminPanel
{
    private readonly ILogger<AdminPanel> _logger;
    private readonly ServerConfig _config;
    private readonly LobbyManager _lobbyManager;
    private readonly StatsDb _statsDb;
    /// <summary>
    /// Base64 SHA-256 digest of the admin password, computed once in the constructor; login
    /// succeeds when the hash of the submitted password equals this string.
    /// </summary>
    private readonly string _adminPasswordHash;
    /// <summary>
    /// Maps a session id (the cookie value) to its last activity time. Entries are added by
    /// CreateSession, refreshed or removed by ValidateSession, and removed on logout.
    /// </summary>
    private readonly ConcurrentDictionary<string, AdminSession> _sessions = new();
    /// <summary>
    /// Idle limit for sessions. It is also used for the cookie's expiry at login, so browser and
    /// server start from the same eight hours.
    /// </summary>
    private readonly TimeSpan _sessionTimeout = TimeSpan.FromHours(8);
    /// <summary>
    /// Open spectate sockets, keyed by an 8-character id. Entries are added after the lobby is
    /// found and removed in the spectate handler's finally block; elsewhere only the count is read.
    /// </summary>
    private readonly ConcurrentDictionary<string, SpectatorConnection> _spectators = new();
    
    public AdminPanel(ILogger<AdminPanel> logger, ServerConfig config, LobbyManager lobbyManager, StatsDb statsDb)
    {
        _logger = logger;
        _config = config;
        _lobbyManager = lobbyManager;
        _statsDb = statsDb;
        
        // Get admin password from environment or default
        var adminPassword = Environment.GetEnvironmentVariable("DRANEZA_ADMIN_PASSWORD") 
                            ?? "admin123"; // Default for development
        // The plain password is not kept in a field. Because the hash is computed here, a change
        // to the environment variable takes effect only when a new AdminPanel is constructed.
        _adminPasswordHash = HashPassword(adminPassword);
        
        _logger.LogInformation("Admin Panel inicializován");
    }
    
    /// <summary>
    /// Appends a fixed suffix to the password, UTF-8 encodes it, hashes it with SHA-256 and
    /// Base64-encodes the 32-byte digest, which gives a 44-character string. The same input always
    /// gives the same string, and that is what lets login compare hashes.
    /// </summary>
    private static string HashPassword(string password)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password + "DraneZa_Salt_2026"));
        return Convert.ToBase64String(bytes);
    }
    
    /// <summary>
    /// Returns the session id when the cookie names a live session, otherwise null. The expiry
    /// slides: a session last used 7h59m ago is accepted and reset to now, while one used exactly
    /// 8h ago fails the strict less-than test and is removed.
    /// </summary>
    private string? ValidateSession(HttpListenerRequest request)
    {
        var cookie = request.Cookies["draneza_admin_session"];
        if (cookie == null) return null;
        
        if (_sessions.TryGetValue(cookie.Value, out var session))
        {
            if (DateTime.UtcNow - session.LastActivity < _sessionTimeout)
            {
                // Mutates the shared AdminSession object in place, so the refreshed time is seen
                // through the dictionary without a re-insert.
                session.LastActivity = DateTime.UtcNow;
                return cookie.Value;
            }
            _sessions.TryRemove(cookie.Value, out _);
        }
        return null;
    }
    
    /// <summary>
    /// Builds the id from 32 cryptographically random bytes, which gives a 44-character Base64
    /// string. That string becomes both the dictionary key and the cookie value.
    /// </summary>
    private string CreateSession()
    {
        var sessionId = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        _sessions[sessionId] = new AdminSession { LastActivity = DateTime.UtcNow };
        return sessionId;
    }
    
    /// <summary>
    /// The order of the checks matters. Login and the static assets come before the session check,
    /// so the page can load and the user can log in without a cookie. Any route placed after
    /// ValidateSession requires authentication.
    /// </summary>
    public async Task HandleRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        // A request with no Url falls back to "/". That path matches nothing public, so it ends in
        // a 401 or a 404.
        var path = request.Url?.AbsolutePath ?? "/";
        
        try
        {
            // Login endpoint (no auth required)
            if (path == "/admin/login" && request.HttpMethod == "POST")
            {
                await HandleLoginAsync(request, response);
                return;
            }
            
            // Serve HTML pages
            if (path == "/admin" || path == "/admin/")
            {
                await ServeStaticFileAsync(response, "admin.html", "text/html");
                return;
            }
            
            if (path == "/admin/app.js")
            {
                await ServeStaticFileAsync(response, "admin.js", "application/javascript");
                return;
            }
            
            if (path == "/admin/style.css")
            {
                await ServeStaticFileAsync(response, "admin.css", "text/css");
                return;
            }
            
            // All other endpoints require authentication
            var sessionId = ValidateSession(request);
            // Unauthenticated requests get a JSON 401 whose redirect field points the client back
            // to the login page, and this includes WebSocket upgrade attempts.
            if (sessionId == null)
            {
                response.StatusCode = 401;
                await WriteJsonAsync(response, new { error = "Unauthorized", redirect = "/admin" });
                return;
            }
            
            // WebSocket for live spectate
            if (path.StartsWith("/admin/ws/spectate/") && request.IsWebSocketRequest)
            {
                // The lobby id is whatever follows the prefix; for example,
                // "/admin/ws/spectate/abc" yields "abc".
                var lobbyId = path["/admin/ws/spectate/".Length..];
                await HandleSpectateWebSocketAsync(context, lobbyId, sessionId);
                return;
            }
            
            // WebSocket for server stats
            if (path == "/admin/ws/stats" && request.IsWebSocketRequest)
            {
                await HandleStatsWebSocketAsync(context, sessionId);
                return;
            }
            
            // API endpoints
            switch (path)
            {
                case "/admin/api/status":
                    await HandleStatusAsync(response);
                    break;
                    
                case "/admin/api/lobbies":
                    await HandleLobbiesAsync(response);
                    break;
                    
                case "/admin/api/config":
                    if (request.HttpMethod == "GET")
                        await HandleGetConfigAsync(response);
                    else if (request.HttpMethod == "POST")
                        await HandleSetConfigAsync(request, response);
                    // A method other than GET or POST on the config path writes no body and keeps
                    // the response's default status.
                    break;
                    
                case "/admin/api/players":
                    await HandlePlayersAsync(request, response);
                    break;
                    
                case "/admin/api/kick":
                    await HandleKickAsync(request, response);
                    break;
                    
                case "/admin/api/broadcast":
                    await HandleBroadcastAsync(request, response);
                    break;
                    
                case "/admin/api/logout":
                    _sessions.TryRemove(sessionId, out _);
                    // The expired cookie has the same name and the same /admin path as the one set
                    // at login, which is what makes the browser drop it.
                    response.SetCookie(new Cookie("draneza_admin_session", "", "/admin") { Expired = true });
                    await WriteJsonAsync(response, new { success = true });
                    break;
                    
                default:
                    response.StatusCode = 404;
                    await WriteJsonAsync(response, new { error = "Not found" });
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Admin panel error: {Path}", path);
            // No JSON error is written for WebSocket requests, because the connection may already
            // have been upgraded and no longer carries an HTTP body.
            if (!request.IsWebSocketRequest)
            {
                try
                {
                    response.StatusCode = 500;
                    // The message of any exception thrown by a handler is returned with a 500. The
                    // inner catch covers the case where the headers or body were already sent
                    // before the failure.
                    await WriteJsonAsync(response, new { error = ex.Message });
                }
                catch { /* Response already sent */ }
            }
        }
    }
    
    /// <summary>
    /// The body must be a JSON object with a "password" property. If the property is missing,
    /// GetProperty throws, and the outer handler turns that into a 500 rather than a 401. A JSON
    /// null password is treated as the empty string.
    /// </summary>
    private async Task HandleLoginAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var body = await reader.ReadToEndAsync();
        var data = JsonSerializer.Deserialize<JsonElement>(body);
        var password = data.GetProperty("password").GetString() ?? "";
        
        var hash = HashPassword(password);
        if (hash == _adminPasswordHash)
        {
            var sessionId = CreateSession();
            // The cookie path /admin limits the cookie to admin routes. HttpOnly keeps it out of
            // page scripts. The expiry uses local time plus the idle timeout, while the
            // server-side limit keeps sliding forward on use.
            response.SetCookie(new Cookie("draneza_admin_session", sessionId, "/admin")
            {
                HttpOnly = true,
                Expires = DateTime.Now.Add(_sessionTimeout)
            });
            _logger.LogInformation("Admin login successful from {IP}", request.RemoteEndPoint);
            await WriteJsonAsync(response, new { success = true });
        }
        else
        {
            _logger.LogWarning("Admin login failed from {IP}", request.RemoteEndPoint);
            response.StatusCode = 401;
            await WriteJsonAsync(response, new { error = "Invalid password" });
        }
    }
    
    /// <summary>
    /// Reports uptime both in parts and in total seconds. For example, 90061 s gives days 1, hours
    /// 1, minutes 1, seconds 1 and total 90061. Memory comes from GC.GetTotalMemory without forcing
    /// a collection, and the integer division truncates, so 157,286,400 bytes reports 150 MB.
    /// </summary>
    private async Task HandleStatusAsync(HttpListenerResponse response)
    {
        var uptime = DateTime.UtcNow - Program.StartTime;
        var status = new
        {
            status = "online",
            version = "1.0.0",
            uptime = new
            {
                days = uptime.Days,
                hours = uptime.Hours,
                minutes = uptime.Minutes,
                seconds = uptime.Seconds,
                total = (long)uptime.TotalSeconds
            },
            lobbies = new
            {
                total = _lobbyManager.LobbyCount,
                players = _lobbyManager.TotalPlayerCount
            },
            server = new
            {
                memoryMB = GC.GetTotalMemory(false) / 1024 / 1024,
                gcCollections = new { gen0 = GC.CollectionCount(0), gen1 = GC.CollectionCount(1), gen2 = GC.CollectionCount(2) }
            },
            adminSessions = _sessions.Count,
            spectators = _spectators.Count
        };
        await WriteJsonAsync(response, status);
    }
    
    private async Task HandleLobbiesAsync(HttpListenerResponse response)
    {
        // The Select projections are lazy, so lobby and player properties are read while
        // WriteJsonAsync serializes, not here. activeSabotage is null when a lobby has none.
        var lobbies = _lobbyManager.GetAllLobbies().Select(l => new
        {
            id = l.LobbyId,
            joinCode = l.JoinCode,
            phase = l.Phase.ToString(),
            players = l.GetPlayers().Select(p => new
            {
                playerId = p.PlayerId,
                displayName = p.DisplayName,
                state = p.State.ToString(),
                role = p.Role.ToString(),
                position = new { lat = p.Position.Lat, lon = p.Position.Lon },
                isHost = p.IsHost
            }),
            playerCount = l.PlayerCount,
            settings = new { impostors = l.Settings.ImpostorCount, tasks = l.Settings.TaskCount, center = new { lat = l.Settings.PlayAreaCenter.Lat, lon = l.Settings.PlayAreaCenter.Lon }, radius = l.Settings.PlayAreaRadius },
            createdAt = l.CreatedAt,
            activeSabotage = l.ActiveSabotage?.Type.ToString()
        });
        await WriteJsonAsync(response, new { lobbies });
    }
    
    private async Task HandleGetConfigAsync(HttpListenerResponse response)
    {
        // A read-only snapshot of twelve config values. Only five of them can be changed through
        // HandleSetConfigAsync.
        var config = new
        {
            tcpPort = _config.TcpPort,
            httpPort = _config.HttpPort,
            maxPlayersPerLobby = _config.MaxPlayersPerLobby,
            killDistanceM = _config.KillDistanceM,
            killCooldownMs = _config.KillCooldownMs,
            discussionPhaseMs = _config.DiscussionPhaseMs,
            votingPhaseMs = _config.VotingPhaseMs,
            taskStartDistanceM = _config.TaskStartDistanceM,
            sabotageCooldownMs = _config.SabotageCooldownMs,
            criticalMeltdownDeadlineMs = _config.CriticalMeltdownDeadlineMs,
            maxSpeedMps = _config.MaxSpeedMps,
            teleportThresholdMeters = _config.TeleportThresholdMeters
        };
        await WriteJsonAsync(response, config);
    }
    
    /// <summary>
    /// Applies only the five keys checked below and ignores any others. The values are written
    /// straight into the shared ServerConfig, so code that reads these properties later sees the
    /// new values. The keys are applied in order: if killCooldownMs is 1500.5 or a string, GetInt32
    /// throws and the outer handler returns 500, but a killDistanceM already written earlier in the
    /// same request stays changed.
    /// </summary>
    private async Task HandleSetConfigAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var body = await reader.ReadToEndAsync();
        var data = JsonSerializer.Deserialize<JsonElement>(body);
        
        // Update runtime-configurable values
        if (data.TryGetProperty("killDistanceM", out var kd)) _config.KillDistanceM = kd.GetDouble();
        if (data.TryGetProperty("killCooldownMs", out var kc)) _config.KillCooldownMs = kc.GetInt32();
        if (data.TryGetProperty("discussionPhaseMs", out var dp)) _config.DiscussionPhaseMs = dp.GetInt32();
        if (data.TryGetProperty("votingPhaseMs", out var vp)) _config.VotingPhaseMs = vp.GetInt32();
        if (data.TryGetProperty("maxSpeedMps", out var ms)) _config.MaxSpeedMps = ms.GetDouble();
        
        _logger.LogInformation("Config updated via admin panel");
        await WriteJsonAsync(response, new { success = true });
    }
    
    private async Task HandlePlayersAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var query = request.QueryString;
        // A missing search parameter becomes "", and that disables filtering.
        var search = query["search"] ?? "";
        
        // Flattens the players of every lobby into one list tagged with lobby id and join code.
        // The filter matches case-insensitive substrings of either the name or the id, so "ann"
        // matches "Anna". ToList materializes the result, so total equals the number of entries
        // returned.
        var allPlayers = _lobbyManager.GetAllLobbies()
            .SelectMany(l => l.GetPlayers().Select(p => new
            {
                playerId = p.PlayerId,
                displayName = p.DisplayName,
                lobbyId = l.LobbyId,
                joinCode = l.JoinCode,
                state = p.State.ToString(),
                role = p.Role.ToString(),
                position = new { lat = p.Position.Lat, lon = p.Position.Lon },
                isHost = p.IsHost,
                cheatScore = p.CheatScore
            }))
            .Where(p => string.IsNullOrEmpty(search) || 
                        p.displayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        p.playerId.Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
        
        await WriteJsonAsync(response, new { players = allPlayers, total = allPlayers.Count });
    }
    
    /// <summary>
    /// A missing "playerId" throws and becomes a 500. A "reason" that is present but JSON null
    /// yields a null reason, while an absent one falls back to the default text. The loop stops at
    /// the first lobby whose TryKickPlayer returns true, and if none does the response is a 404.
    /// </summary>
    private async Task HandleKickAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var body = await reader.ReadToEndAsync();
        var data = JsonSerializer.Deserialize<JsonElement>(body);
        
        var playerId = data.GetProperty("playerId").GetString()!;
        var reason = data.TryGetProperty("reason", out var r) ? r.GetString() : "Kicked by admin";
        
        foreach (var lobby in _lobbyManager.GetAllLobbies())
        {
            if (lobby.TryKickPlayer(playerId, reason))
            {
                _logger.LogInformation("Player {PlayerId} kicked by admin: {Reason}", playerId, reason);
                await WriteJsonAsync(response, new { success = true });
                return;
            }
        }
        
        response.StatusCode = 404;
        await WriteJsonAsync(response, new { error = "Player not found" });
    }
    
    /// <summary>
    /// "message" is required. A missing or empty lobbyId sends to every lobby. An unknown lobbyId
    /// sends nothing but still answers with success, because the null-conditional call skips
    /// silently.
    /// </summary>
    private async Task HandleBroadcastAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream);
        var body = await reader.ReadToEndAsync();
        var data = JsonSerializer.Deserialize<JsonElement>(body);
        
        var message = data.GetProperty("message").GetString()!;
        var lobbyId = data.TryGetProperty("lobbyId", out var l) ? l.GetString() : null;
        
        if (string.IsNullOrEmpty(lobbyId))
        {
            // Broadcast to all lobbies
            foreach (var lobby in _lobbyManager.GetAllLobbies())
            {
                lobby.BroadcastSystemMessage(message);
            }
        }
        else
        {
            // Broadcast to specific lobby
            var lobby = _lobbyManager.GetLobby(lobbyId);
            lobby?.BroadcastSystemMessage(message);
        }
        
        _logger.LogInformation("Admin broadcast: {Message}", message);
        await WriteJsonAsync(response, new { success = true });
    }
    
    /// <summary>
    /// The upgrade is accepted before the lobby lookup, so a missing lobby can be reported through
    /// a WebSocket close reason instead of an HTTP error. A background task handles incoming
    /// messages while this method sends the lobby state every 200 ms. The stream ends when the
    /// socket stops being Open, when the receive task finishes (close frame or error), or when the
    /// lobby disappears.
    /// </summary>
    private async Task HandleSpectateWebSocketAsync(HttpListenerContext context, string lobbyId, string sessionId)
    {
        WebSocketContext wsContext = await context.AcceptWebSocketAsync(null);
        var ws = wsContext.WebSocket;
        // Uses the first 8 hex characters of a new GUID as the spectator's key in _spectators.
        var spectatorId = Guid.NewGuid().ToString("N")[..8];
        
        var lobby = _lobbyManager.GetLobby(lobbyId);
        if (lobby == null)
        {
            try
            {
                await ws.CloseAsync(WebSocketCloseStatus.InvalidPayloadData, "Lobby not found", CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // Client disconnected without proper close handshake
            }
            return;
        }
        
        var connection = new SpectatorConnection
        {
            WebSocket = ws,
            LobbyId = lobbyId,
            SessionId = sessionId
        };
        // The spectator is registered only after the lobby is found, so a rejected connection
        // never counts toward the spectator total.
        _spectators[spectatorId] = connection;
        
        _logger.LogInformation("Spectator {Id} connected to lobby {LobbyId}", spectatorId, lobbyId);
        
        try
        {
            // The first snapshot is sent immediately, so the client does not wait for the first
            // interval.
            await SendLobbyStateAsync(ws, lobby);
            
            // Process incoming messages and send updates
            var buffer = new byte[4096];
            var updateInterval = TimeSpan.FromMilliseconds(200); // 5 updates per second
            // Cancelling this source stops both the pending ReceiveAsync in the receive task and
            // the current delay.
            var cts = new CancellationTokenSource();
            
            // Start a task to receive messages
            var receiveTask = Task.Run(async () =>
            {
                try
                {
                    // Reads messages until the socket leaves the Open state or cancellation is
                    // requested. A close frame ends the task, which the send loop below sees
                    // through receiveTask.IsCompleted.
                    while (ws.State == WebSocketState.Open && !cts.Token.IsCancellationRequested)
                    {
                        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            return;
                        }
                        if (result.Count > 0)
                        {
                            var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                            await HandleSpectatorMessageAsync(ws, lobby, message);
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (WebSocketException) { }
            });
            
            // Each iteration sends one snapshot and then waits for either the 200 ms delay or the
            // end of the receive task, whichever comes first.
            while (ws.State == WebSocketState.Open && !receiveTask.IsCompleted)
            {
                // Re-fetch lobby to check if it still exists
                lobby = _lobbyManager.GetLobby(lobbyId);
                if (lobby == null) break;
                
                await SendLobbyStateAsync(ws, lobby);
                
                // Wait for next update or incoming message
                var delayTask = Task.Delay(updateInterval, cts.Token);
                try
                {
                    await Task.WhenAny(receiveTask, delayTask);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            
            // Stops the receive task before the socket is closed, so no ReceiveAsync is left
            // pending on this socket.
            cts.Cancel();
            
            if (ws.State == WebSocketState.Open)
            {
                try
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, 
                        lobby == null ? "Lobby closed" : "Closing", CancellationToken.None);
                }
                catch (WebSocketException) { }
            }
        }
        catch (WebSocketException)
        {
            // Normal disconnection - client closed without proper handshake
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Spectate WebSocket error");
        }
        finally
        {
            // Runs on every exit path after registration, so the spectator count drops whether the
            // socket closed cleanly or failed.
            _spectators.TryRemove(spectatorId, out _);
            _logger.LogInformation("Spectator {Id} disconnected", spectatorId);
        }
    }
    
    /// <summary>
    /// Serializes a full snapshot of the lobby, including roles, cheat scores, kill cooldowns,
    /// tasks, bodies, sabotage repair stations and map data. Timestamps use the round-trip "o"
    /// format, and votes are included only during the Meeting phase (null otherwise). The send is
    /// skipped if the socket is no longer Open. A socket that closes between the check and the send
    /// throws a WebSocketException, which the spectate handler catches.
    /// </summary>
    private async Task SendLobbyStateAsync(WebSocket ws, LobbyActor lobby)
    {
        var state = new
        {
            type = "state",
            data = new
            {
                lobbyId = lobby.LobbyId,
                joinCode = lobby.JoinCode,
                phase = lobby.Phase.ToString(),
                phaseEndTime = lobby.PhaseEndTime?.ToString("o"),
                players = lobby.GetPlayers().Select(p => new
                {
                    id = p.PlayerId,
                    name = p.DisplayName,
                    state = p.State.ToString(),
                    role = p.Role.ToString(),
                    lat = p.Position.Lat,
                    lon = p.Position.Lon,
                    isHost = p.IsHost,
                    cheatScore = p.CheatScore,
                    killCooldownEnd = p.KillCooldownEnd?.ToString("o"),
                    votedFor = p.VotedFor
                }),
                tasks = lobby.GetTasks().Select(t => new
                {
                    taskId = t.TaskId,
                    name = t.Name,
                    lat = t.Location.Lat,
                    lon = t.Location.Lon,
                    completedBy = t.CompletedBy.ToList()
                }),
                bodies = lobby.GetBodies().Select(b => new
                {
                    victimId = b.VictimId,
                    lat = b.Position.Lat,
                    lon = b.Position.Lon,
                    reportedAt = b.ReportedAt?.ToString("o")
                }),
                activeSabotage = lobby.ActiveSabotage == null ? null : new
                {
                    type = lobby.ActiveSabotage.Type.ToString(),
                    deadline = lobby.ActiveSabotage.Deadline?.ToString("o"),
                    repairStations = lobby.ActiveSabotage.RepairStations.Select(rs => new
                    {
                        stationId = rs.StationId,
                        lat = rs.Location.Lat,
                        lon = rs.Location.Lon,
                        repaired = rs.IsRepaired
                    })
                },
                votes = lobby.Phase == GamePhase.Meeting ? lobby.GetVotes() : null,
                settings = new
                {
                    center = new { lat = lobby.Settings.PlayAreaCenter.Lat, lon = lobby.Settings.PlayAreaCenter.Lon },
                    radius = lobby.Settings.PlayAreaRadius,
                    impostors = lobby.Settings.ImpostorCount,
                    taskCount = lobby.Settings.TaskCount
                },
                mapData = lobby.MapData
            },
            serverTime = DateTime.UtcNow.ToString("o")
        };
        
        var json = JsonSerializer.Serialize(state, JsonOptions.Default);
        var bytes = Encoding.UTF8.GetBytes(json);
        if (ws.State == WebSocketState.Open)
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
    
    /// <summary>
    /// Handles the client's JSON commands. "ping" is answered with "pong", and "getPlayerHistory"
    /// returns StatsDb stats for the given playerId. Unknown types are ignored, and any failure,
    /// such as invalid JSON or a missing field, is swallowed so the receive loop keeps running.
    /// </summary>
    private async Task HandleSpectatorMessageAsync(WebSocket ws, LobbyActor lobby, string message)
    {
        try
        {
            var data = JsonSerializer.Deserialize<JsonElement>(message);
            var type = data.GetProperty("type").GetString();
            
            switch (type)
            {
                case "ping":
                    await SendJsonAsync(ws, new { type = "pong" });
                    break;
                    
                case "getPlayerHistory":
                    var playerId = data.GetProperty("playerId").GetString();
                    var stats = _statsDb.GetPlayerStats(playerId!);
                    await SendJsonAsync(ws, new { type = "playerHistory", stats });
                    break;
            }
        }
        catch { /* Ignore malformed messages */ }
    }
    
    /// <summary>
    /// Follows the same pattern as the spectate socket, but sends a one-second stats summary. Its
    /// receive task only watches for a close frame and discards every other message. These sockets
    /// are not added to _spectators, so they do not count in the spectator totals.
    /// </summary>
    private async Task HandleStatsWebSocketAsync(HttpListenerContext context, string sessionId)
    {
        WebSocketContext wsContext = await context.AcceptWebSocketAsync(null);
        var ws = wsContext.WebSocket;
        
        try
        {
            var buffer = new byte[1024];
            var updateInterval = TimeSpan.FromSeconds(1);
            var cts = new CancellationTokenSource();
            
            // Background task to receive messages (close frames, etc.)
            var receiveTask = Task.Run(async () =>
            {
                try
                {
                    while (ws.State == WebSocketState.Open && !cts.Token.IsCancellationRequested)
                    {
                        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (WebSocketException) { }
            });
            
            // Each pass samples uptime, lobby and player counts, managed memory and the spectator
            // count at send time. The loop then waits up to one second or until the receive task
            // ends.
            while (ws.State == WebSocketState.Open && !receiveTask.IsCompleted)
            {
                var uptime = DateTime.UtcNow - Program.StartTime;
                var stats = new
                {
                    type = "stats",
                    uptimeSeconds = (long)uptime.TotalSeconds,
                    lobbies = _lobbyManager.LobbyCount,
                    players = _lobbyManager.TotalPlayerCount,
                    memoryMB = GC.GetTotalMemory(false) / 1024 / 1024,
                    spectators = _spectators.Count,
                    timestamp = DateTime.UtcNow.ToString("o")
                };
                
                await SendJsonAsync(ws, stats);
                
                // Wait for next update or close
                var delayTask = Task.Delay(updateInterval, cts.Token);
                try
                {
                    await Task.WhenAny(receiveTask, delayTask);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            
            cts.Cancel();
            
            if (ws.State == WebSocketState.Open)
            {
                try
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                }
                catch (WebSocketException) { }
            }
        }
        catch (WebSocketException)
        {
            // Normal disconnection
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stats WebSocket error");
        }
    }
    
    /// <summary>
    /// The content type and length are set before the first write because HttpListener sends the
    /// headers with the first body bytes. For the same reason, callers set StatusCode before
    /// calling this method.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerResponse response, object data)
    {
        response.ContentType = "application/json";
        var json = JsonSerializer.Serialize(data, JsonOptions.Default);
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
    
    /// <summary>
    /// The payload is serialized before the state check, and it is dropped without an error when
    /// the socket is no longer Open.
    /// </summary>
    private static async Task SendJsonAsync(WebSocket ws, object data)
    {
        var json = JsonSerializer.Serialize(data, JsonOptions.Default);
        var bytes = Encoding.UTF8.GetBytes(json);
        if (ws.State == WebSocketState.Open)
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
    
    /// <summary>
    /// An unknown file name gets a 404 with no body. Otherwise the content is sent as UTF-8, with
    /// the charset added to the given content type.
    /// </summary>
    private async Task ServeStaticFileAsync(HttpListenerResponse response, string filename, string contentType)
    {
        var content = GetEmbeddedResource(filename);
        if (content == null)
        {
            response.StatusCode = 404;
            return;
        }
        
        response.ContentType = $"{contentType}; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(content);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
    
    /// <summary>
    /// Maps exactly three file names to the AdminResources strings and returns null for any other
    /// name, which ServeStaticFileAsync turns into a 404.
    /// </summary>
    private string? GetEmbeddedResource(string filename)
    {
        return filename switch
        {
            "admin.html" => AdminResources.Html,
            "admin.css" => AdminResources.Css,
            "admin.js" => AdminResources.JavaScript,
            _ => null
        };
    }
}
