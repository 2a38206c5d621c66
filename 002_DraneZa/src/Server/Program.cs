using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraneZa.Shared;

namespace DraneZa.Server;

public class Program
{
    public static DateTime StartTime { get; } = DateTime.Now;
    
    public static async Task Main(string[] args)
    {
        // Parse command line arguments
        var portMinutes = -1;
        
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port-minus-n" && i + 1 < args.Length)
            {
                if (int.TryParse(args[i + 1], out portMinutes))
                {
                    Console.WriteLine($"Welcome test-server! Exiting in {portMinutes}!");
                    i++; // Skip next arg
                }
            }
        }
        
        // Start timer task if in test mode
        if (portMinutes >= 0)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(portMinutes * 60 * 1000);
                Console.WriteLine($"The server has been running for {portMinutes}min and is shutting down now automatically due to the note \"Exits in N min\"");
                Environment.Exit(0);
            });
        }
        
        RsaKeys.LoadOrGenerate();
        SecurityLogger.Init();
        LobbyRegistry.StartAll();        // start lobby actors (registry and its queue)
        MetricsService.Start();          // start metrics logger
        PersistenceService.EnsureSchema();

        // Cleanup dead connections every 30 seconds
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(30_000);
                try
                {
                    var removed = ConnectionRegistry.CleanupDead();
                    foreach (var client in removed)
                    {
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
        listener.Prefixes.Add("http://+:8080/api/");
        listener.Start();

        // ── Nesneli Internet TCP Sunucu ──
        var tcpListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 8081);
        tcpListener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    var tcpClient = await tcpListener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var client = await NesneliInternetTcpTransport.ConnectAsync(tcpClient, CancellationToken.None);
                            var handler = new NesneliInternetHandler(client);
                            await handler.RunAsync();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"🎮 Oyun TCP hatası: {ex.Message}");
                            try { tcpClient.Close(); } catch { }
                        }
                    });
                }
                catch { }
            }
        });
        
        Console.WriteLine("DraneZa Server started on port 8080 (App API: /api/, Web API: /web/api/, Game TCP: 8081)");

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
        var query = System.Web.HttpUtility.ParseQueryString(request.Url!.Query);
        var clientUuid = query["client_uuid"];

        if (string.IsNullOrEmpty(clientUuid))
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new { error = "client_uuid required" });
            return;
        }

        var events = AppApi.GetEvents(clientUuid);
        await WriteJsonAsync(response, events);
    }

    static async Task HandleMessageAsync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
    {
        if (request.HttpMethod != "POST")
        {
            response.StatusCode = 405;
            await WriteJsonAsync(response, new { error = "method not allowed" });
            return;
        }

        using var reader = new System.IO.StreamReader(request.InputStream);
        var body = await reader.ReadToEndAsync();
        var messageData = JsonSerializer.Deserialize<JsonElement>(body);

        if (!messageData.TryGetProperty("type", out var typeElement))
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new { error = "message type required" });
            return;
        }

        var messageType = typeElement.GetString();
        
        try
        {
            switch (messageType)
            {
                case var _ when messageType?.EndsWith("_lobby") == true:
                    var lobbyMessage = JsonSerializer.Deserialize<CreateLobby>(body)!;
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
                    return;
            }

            await WriteJsonAsync(response, new { status = "ok" });
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            await WriteJsonAsync(response, new { error = ex.Message });
        }
    }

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

    static async Task WriteJsonAsync(System.Net.HttpListenerResponse response, object data)
    {
        response.ContentType = "application/json";
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
        await response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(json));
        response.Close();
    }
}

internal class ConnectedClient
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public required string Endpoint { get; set; }
    public SessionCrypto? Session { get; set; }
    public System.Net.Sockets.NetworkStream? Stream { get; set; }
    public LobbyActor? Lobby { get; set; }
    public object SendLock { get; } = new();
}

public struct Position(double Lat, double Lon) : IEquatable<Position>
{
    public double Lat { get; set; } = Lat;
    public double Lon { get; set; } = Lon;

    public double DistanceTo(Position other) => MapHelper.Haversine(
        Lat, Lon,
        other.Lat, other.Lon);

    public override readonly string ToString() => $"{Configuration.Data.Log.Position} ({Lat}, {Lon})";

    public static bool operator !=(Position left, Position right) => !(left == right);
    public static bool operator ==(Position left, Position right) => left.Lat == right.Lat && left.Lon == right.Lon;

    public override readonly int GetHashCode() => Lat.GetHashCode() ^ Lon.GetHashCode();

    public override readonly bool Equals(object? obj) => obj is Position position && Equals(position);

    public readonly bool Equals(Position other) => this == other;

    public readonly void Deconstruct(out double Lat, out double Lon)
    {
        Lat = this.Lat;
        Lon = this.Lon;
    }
}

/// <summary>
/// Lobby-ected player state and metadata.
/// </summary>
public class Player
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public Position Position { get; set; }
    public PlayerRole Role { get; set; }
    public PlayerState State { get; set; } = PlayerState.Alive;
    public CheatStatus CheatStatus { get; set; } = CheatStatus.Clean;
    public int CheatScore { get; set; } = 0;
    public DateTime ConnectedAt { get; set; }
    public DateTime LastPositionUpdate { get; set; }
    public DateTime? LastKillTime { get; set; }
    public DateTime? LastEmergencyMeetingTime { get; set; }
    public int EmergencyMeetingsUsed { get; set; }
    public List<string> CompletedTaskIds { get; set; } = new();
    public List<GameTask> Tasks { get; set; } = new(); // This player's assigned tasks
    public string? CurrentTaskId { get; set; }
    public DateTime? TaskStartTime { get; set; }
    public bool IsOwner { get; set; } = false; // Lobby owner (only one per lobby)
    public bool IsReady { get; set; } = false; // Ready flag before match start
    public long LastEventId { get; set; } = 0; // Son alınan event ID (reconnect için)
    public int Ping { get; set; } = -1; // Son raporlanan ping (ms), bilinmiyorsa -1
    public Queue<(Position Position, DateTime Timestamp)> PositionHistory { get; set; } = new();
}

/// <summary>
/// Lobby içindeki bir ceset.
/// </summary>
public class Body
{
    public required string BodyId { get; set; }
    public required string VictimId { get; set; }
    public required string KillerId { get; set; }
    public Position Location { get; set; }
    public DateTime KilledAt { get; set; }
    public bool Reported { get; set; }
    public string? ReportedBy { get; set; }
}

/// <summary>
/// Lobby içindeki sabit bir görev noktası.
/// </summary>
public class GameTask
{
    public required string TaskId { get; set; }
    public required string Name { get; set; }
    public Position Location { get; set; }
    public TaskType Type { get; set; }
}

/// <summary>
/// Lobby içindeki bir toplantı oturumu.
/// </summary>
public class Meeting
{
    public required string MeetingId { get; set; }
    public MeetingType Type { get; set; }
    public string? ReportedBodyId { get; set; }
    public required string CallerId { get; set; }
    public Position MeetingLocation { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime ArrivalDeadline { get; set; }
    public DateTime? DiscussionEndTime { get; set; }
    public DateTime VotingEndTime { get; set; }
    public HashSet<string> ArrivedPlayers { get; set; } = new();
    public Dictionary<string, string> Votes { get; set; } = new(); // Voter -> VotedFor ("skip" allowed)
    public DateTime? LastVoteChangeTime { get; set; } // Track vote debounce
}

/// <summary>
/// Lobby içindeki aktif bir sabotaj.
/// </summary>
public class Sabotage
{
    public required string SabotageId { get; set; }
    public SabotageType Type { get; set; }
    public SabotageState State { get; set; } = SabotageState.Active;
    public required string InitiatorId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? Deadline { get; set; }  // Max N minutes to complete
    public DateTime? RepairedAt { get; set; }
    public string? RepairedBy { get; set; }
    public List<RepairStation> RepairStations { get; set; } = new();
    public int RequiredSimultaneousRepairs { get; set; } = 0;  // For StationCombination
}

/// <summary>
/// Sabotaj onarım istasyonu.
/// </summary>
public class RepairStation
{
    public required string StationId { get; set; }
    public required string Name { get; set; }
    public Position Location { get; set; }
    public bool IsBeingRepaired { get; set; } = false;
    public string? RepairingPlayerId { get; set; }
    public DateTime? RepairStartTime { get; set; }
    public bool IsRepaired { get; set; } = false;
    public int RepairDurationMs { get; set; } = 3000;
}

/// <summary>
/// Sunucudan işlenmiş OSM harita verisi.
/// </summary>
public class MapData
{
    public Position Center { get; set; }
    public double RadiusMeters { get; set; }
    public DateTime FetchedAt { get; set; }

    public List<MapBuilding> Buildings { get; set; } = new();
    public List<MapPathway> Pathways { get; set; } = new();
    public List<MapArea> Areas { get; set; } = new();
    public List<MapPOI> PointsOfInterest { get; set; } = new();

    // App tasks API'sine asla dışarı sızmayacak nav sınırı.
    [JsonIgnore]
    public List<Position> ReachablePositions { get; set; } = new();
}
