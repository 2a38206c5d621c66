/*
 * Runs a game server that accepts TCP clients and serves an HTTP stats and admin API, with
 * background loops that clean up idle lobbies and broadcast positions, all sharing one
 * cancellation source. Each TCP message is a frame with a 4-byte big-endian length prefix. The
 * handshake sends ClientHello and ServerHello unencrypted, carrying the server's RSA public key.
 * The client then sends an RSA-encrypted session key and IV, and every later frame is encrypted
 * with that session. After the handshake, decrypted messages for creating, joining or reconnecting
 * to a lobby are handled here, and every other message goes to the client's lobby actor. The lobby
 * actor sends replies back through a per-client delegate that encrypts them and writes them under
 * a per-client lock.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Hlavní vstupní bod serveru
/// </summary>
public partial class Program
{
    /// <summary>
    /// Connected clients keyed by string. The broadcast loop reads it to find which lobbies
    /// currently have clients.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConnectedClient> _clients = new();
    /// <summary>
    /// Captured when the type is initialised, so uptime counts from then rather than from the end
    /// of startup.
    /// </summary>
    private static readonly DateTime _startTime = DateTime.UtcNow;

    public static DateTime StartTime => _startTime;
    /// <summary>
    /// The null-forgiving initialisers rely on Main assigning these before any service loop starts.
    /// Every handler and loop reads them without a null check.
    /// </summary>
    private static ServerConfig _config = null!;
    private static ServerEncryption _encryption = null!;
    private static LobbyManager _lobbyManager = null!;
    private static StatsDb _statsDb = null!;
    private static Persistence _persistence = null!;
    private static OverpassService _overpassService = null!;
    private static AdminPanel _adminPanel = null!;
    private static ILoggerFactory _loggerFactory = null!;
    private static ILogger<Program> _logger = null!;
    /// <summary>
    /// Shared by every loop and by the accept and read paths. Cancelling it is the only way Main
    /// moves past its wait into cleanup.
    /// </summary>
    private static CancellationTokenSource _cts = new();

    public static async Task Main(string[] args)
    {
        // Parse command line arguments
        var exitAfterMinutes = -1;
        
        // An unrecognised argument is ignored. A flag with no value after it, or with a value that
        // does not parse, leaves exitAfterMinutes at -1, so the timer is not started.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port-minus-n" && i + 1 < args.Length)
            {
                if (int.TryParse(args[i + 1], out exitAfterMinutes))
                {
                    Console.WriteLine($"Welcome test-server! Exiting in {exitAfterMinutes}!");
                    // Skips the value so it is not examined again as a flag.
                    i++; // Skip next arg
                }
            }
        }
        
        // Start timer task if in test mode
        if (exitAfterMinutes >= 0)
        {
            // Fire-and-forget timer. Environment.Exit ends the process directly and skips the
            // cleanup at the end of Main.
            _ = Task.Run(async () =>
            {
                // Converts minutes to milliseconds. For example, 2 gives 2 × 60 × 1000 = 120000
                // ms, and 0 exits almost at once.
                await Task.Delay(exitAfterMinutes * 60 * 1000);
                Console.WriteLine($"The server has been running for {exitAfterMinutes}min and is shutting down now automatically due to the note \"Exits in N min\"");
                Environment.Exit(0);
            });
        }

        // Nastavení UTF-8 pro konzoli (podpora emoji a diakritiky)
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // The logger factory must exist before any component is created, because each component
        // gets its own typed logger from it.
        _loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.AddConsole();
            builder.SetMinimumLevel(LogLevel.Information);
        });
        _logger = _loggerFactory.CreateLogger<Program>();

        // Načtení konfigurace
        _config = ServerConfig.Load("appsettings.json");

        // Uložíme config pokud neexistoval
        if (!File.Exists("appsettings.json"))
        {
            // When the file did not exist, the configuration just loaded is written out, so later
            // starts read the same values from disk.
            _config.Save("appsettings.json");
            _logger.LogInformation("Vytvořen výchozí appsettings.json");
        }

        // Inicializace komponent
        _encryption = new ServerEncryption(_config.RsaKeySizeBits);
        // The stats database lives under DataPath. StatsDb, Persistence and OverpassService are
        // built first because LobbyManager takes them in its constructor.
        _statsDb = new StatsDb(Path.Combine(_config.DataPath, "stats.db"), _loggerFactory.CreateLogger<StatsDb>());
        _persistence = new Persistence(_config, _loggerFactory.CreateLogger<Persistence>());
        _overpassService = new OverpassService(_config, _loggerFactory.CreateLogger<OverpassService>());
        _lobbyManager = new LobbyManager(_config, _loggerFactory, _statsDb, _persistence, _overpassService);
        // AdminPanel is built last because it needs the lobby manager and the stats database.
        _adminPanel = new AdminPanel(_loggerFactory.CreateLogger<AdminPanel>(), _config, _lobbyManager, _statsDb);

        _logger.LogInformation("DraneZa Server spouštím...");
        _logger.LogInformation("TCP port: {TcpPort}, HTTP port: {HttpPort}", _config.TcpPort, _config.HttpPort);

        // Graceful shutdown s double Ctrl+C = force quit
        bool shutdownRequested = false;
        // The first Ctrl+C only sets the flag and cancels the default termination. The second one
        // cancels _cts, which releases the wait in Main, and since e.Cancel stays false on that
        // press the runtime also ends the process after the handler returns.
        Console.CancelKeyPress += (s, e) =>
        {
            if (!shutdownRequested)
            {
                shutdownRequested = true;
                // Setting Cancel keeps the process alive after the first press.
                e.Cancel = true;
                _logger.LogInformation("Shutdown requested (Ctrl+C)... press again to force");
            }
            else
            {
                _logger.LogInformation("Force shutdown...");
                // Cancellation stops the accept loop, the HTTP loop and both periodic timers, and
                // unblocks Main.
                _cts.Cancel(); // Force cancel everything
            }
        };

        // Spuštění služeb
        var tcpTask = RunTcpServerAsync();
        // The service tasks are started but never awaited. Their exceptions stay on the task
        // objects, and Main only waits on the cancellation token.
        var httpTask = RunHttpServerAsync();
        var cleanupTask = RunCleanupLoopAsync();
        // The broadcast rate comes from configuration, while cleanup runs on a fixed five-minute
        // period.
        var broadcastTask = RunBroadcastLoopAsync();

        _logger.LogInformation("Server běží. Stiskni Ctrl+C dvakrát pro ukončení.");

        // Task.Delay with an infinite timeout only finishes by throwing OperationCanceledException
        // when _cts is cancelled.
        try
        {
            // Wait indefinitely until cancellation
            await Task.Delay(Timeout.Infinite, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Shutting down...");
        }

        // Cleanup
        _statsDb.Dispose();
        // Disposal happens right after cancellation, without waiting for the background tasks to
        // finish.
        _encryption.Dispose();

        _logger.LogInformation("Server ukončen");
    }

    /// <summary>
    /// Spustí TCP server pro herní komunikaci
    /// </summary>
    private static async Task RunTcpServerAsync()
    {
        // Listens on all IPv4 interfaces at the configured TCP port.
        var listener = new TcpListener(IPAddress.Any, _config.TcpPort);
        listener.Start();

        _logger.LogInformation("TCP server naslouchá na portu {Port}", _config.TcpPort);

        try
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // Passing the token makes a pending accept throw OperationCanceledException on
                    // shutdown, which the outer catch treats as normal termination.
                    var tcpClient = await listener.AcceptTcpClientAsync(_cts.Token);
                    // Each client is handled without awaiting, so the loop goes straight back to
                    // accepting the next connection.
                    _ = HandleClientAsync(tcpClient);
                }
                catch (SocketException ex)
                {
                    // Socket errors on a single accept are logged and the loop continues. Any
                    // other exception ends the listener.
                    _logger.LogWarning(ex, "Socket error while accepting client");
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("TCP server ukončen (cancelled)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TCP server fatal error");
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Provede handshake s klientem
    /// </summary>
    private static async Task<ConnectedClient?> PerformHandshakeAsync(NetworkStream stream, string endpoint)
    {
        // 1. Přijmi ClientHello
        var helloData = await ReadMessageAsync(stream);
        // A null means the peer closed the connection or sent a length outside the allowed range.
        // Any failure in the handshake returns null.
        if (helloData == null) return null;
        // Logs the first byte and up to 200 bytes of the payload decoded as UTF-8. Indexing
        // helloData[0] is safe because ReadMessageAsync never returns an empty array.
        _logger.LogInformation("Handshake from {Endpoint}: {Length} bytes, first: 0x{First:X2}, content: {Content}", endpoint, helloData.Length, helloData[0], System.Text.Encoding.UTF8.GetString(helloData.AsSpan(0, Math.Min(200, helloData.Length))));
        // The first frame must deserialise as ClientHello. Any other message type fails the cast
        // and aborts the handshake.
        var hello = MessageSerializer.Deserialize(helloData) as ClientHello;
        if (hello == null)
        {
            _logger.LogWarning("Neplatný ClientHello z {Endpoint}", endpoint);
            return null;
        }

        // 2. Odešli ServerHello s RSA public key
        var serverHello = new ServerHello
        {
            RsaPublicKeyPem = _encryption.PublicKeyPem,
            ServerId = Environment.MachineName
        };
        // ServerHello goes out unencrypted because no session key exists yet. The client needs the
        // PEM key from it to encrypt the key exchange.
        await SendMessagePlainAsync(stream, serverHello);

        // 3. Přijmi KeyExchange (zašifrovaný RSA)
        var keyExData = await ReadMessageAsync(stream);
        if (keyExData == null) return null;
        // Formats at most the first 20 bytes as dash-separated hex for logging.
        var hexDump = BitConverter.ToString(keyExData, 0, Math.Min(20, keyExData.Length));
        _logger.LogInformation("KeyExchange from {Endpoint}: {Length} bytes, hex: {Hex}", endpoint, keyExData.Length, hexDump);
        var keyEx = MessageSerializer.Deserialize(keyExData) as KeyExchange;
        if (keyEx == null)
        {
            _logger.LogWarning("Neplatný KeyExchange z {Endpoint}", endpoint);
            return null;
        }

        // 4. Dešifruj session key
        byte[] sessionKey, sessionIv;
        // Any failure while decrypting the session key ends the handshake with null instead of
        // propagating the exception.
        try
        {
            (sessionKey, sessionIv) = _encryption.DecryptSessionKey(keyEx.EncryptedSessionKey, keyEx.EncryptedIV);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chyba při dešifrování session key z {Endpoint}", endpoint);
            return null;
        }

        // From here on, the same SessionCrypto instance encrypts and decrypts every frame for this
        // client.
        var session = new SessionCrypto(sessionKey, sessionIv);

        // 5. Odešli KeyExchangeAck
        var ack = new KeyExchangeAck { Status = "success" };
        // The acknowledgement is the first encrypted frame, so the client can check that both
        // sides derived the same session.
        await SendMessageEncryptedAsync(stream, ack, session);

        // 6. Vytvoř klienta
        return new ConnectedClient
        {
            ClientUuid = hello.ClientUuid,
            DisplayName = hello.DisplayName ?? $"Player_{hello.ClientUuid[..4]}",
            Endpoint = endpoint,
            Session = session,
            Stream = stream
        };
    }

    /// <summary>
    /// Zpracování šifrovaných zpráv od klienta
    /// </summary>
    private static async Task ProcessMessagesAsync(NetworkStream stream, ConnectedClient client)
    {
        // Counts consecutive failures only. It goes back to zero after each successful decrypt.
        int decryptFailures = 0;

        while (!_cts.IsCancellationRequested)
        {
            var encrypted = await ReadMessageAsync(stream);
            if (encrypted == null)
            {
                break; // Klient se odpojil
            }

            // Session is not null here because it is always set when PerformHandshakeAsync builds
            // the client.
            var decrypted = client.Session!.Decrypt(encrypted);
            if (decrypted == null)
            {
                decryptFailures++;
                _logger.LogWarning("Dešifrování selhalo pro {Uuid} ({Count}x)", client.ClientUuid, decryptFailures);

                // Three consecutive failures end the loop. For example, fail, fail, success, fail
                // leaves the count at 1, but three fails in a row disconnect the client.
                if (decryptFailures >= 3)
                {
                    _logger.LogWarning("Příliš mnoho chyb dešifrování, odpojuji {Uuid}", client.ClientUuid);
                    break;
                }
                continue;
            }

            decryptFailures = 0; // Reset při úspěšném dešifrování

            var message = MessageSerializer.Deserialize(decrypted);
            // A frame that decrypts but does not deserialise is skipped without counting toward
            // the failure limit.
            if (message == null)
            {
                _logger.LogWarning("Neplatná zpráva od {Uuid}", client.ClientUuid);
                continue;
            }

            // Messages are handled one at a time, and the next frame is read only after this
            // handler finishes.
            await HandleMessageAsync(client, message);
        }
    }

    /// <summary>
    /// Zpracování jednotlivé zprávy
    /// </summary>
    private static async Task HandleMessageAsync(ConnectedClient client, Message message)
    {
        // Lobby management messages are handled here whether or not the client is in a lobby.
        // Every other message needs an assigned lobby.
        switch (message)
        {
            case CreateLobby create:
                await HandleCreateLobbyAsync(client, create);
                break;

            case JoinLobby join:
                await HandleJoinLobbyAsync(client, join);
                break;

            case Reconnect reconnect:
                await HandleReconnectAsync(client, reconnect);
                break;

            default:
                // Předej zprávu lobby aktoru
                if (client.Lobby != null)
                {
                    // The lobby actor receives only the client's UUID and replies through the
                    // ClientConnection registered when the client joined.
                    await client.Lobby.HandleMessageAsync(client.ClientUuid, message);
                }
                else
                {
                    var error = new ErrorMessage
                    {
                        ErrorCode = "NOT_IN_LOBBY",
                        ErrorText = "Nejsi v žádném lobby"
                    };
                    // Clients with no lobby get a NOT_IN_LOBBY error instead of having the message
                    // dropped silently.
                    await SendToClientAsync(client, error);
                }
                break;
        }
    }

    /// <summary>
    /// Zpracování CreateLobby
    /// </summary>
    private static async Task HandleCreateLobbyAsync(ConnectedClient client, CreateLobby message)
    {
        // The manager returns a null lobby on failure, together with an error. Success in the
        // response is derived only from whether lobby is null.
        var (lobby, joinCode, error) = await _lobbyManager.CreateLobbyAsync(
            client.ClientUuid,
            client.DisplayName,
            message);

        // ClientSeq is echoed back so the client can match this response to its request.
        var response = new CreateLobbyResponse
        {
            ClientSeq = message.ClientSeq,
            Success = lobby != null,
            JoinCode = joinCode,
            LobbyId = lobby?.Settings.LobbyId,
            Error = error,
            LobbyState = lobby?.GetLobbyState()
        };

        if (lobby != null)
        {
            // The lobby is assigned and the connection registered before the response is sent, so
            // messages the lobby sends during registration can already reach the client.
            client.Lobby = lobby;
            // Register connection for message routing
            lobby.RegisterConnection(client.ClientUuid, new ClientConnection
            {
                ClientUuid = client.ClientUuid,
                SendAsync = msg => SendToClientAsync(client, msg)
            });
        }

        // A failed creation still gets a response, with Success false and the manager's error.
        await SendToClientAsync(client, response);
    }

    /// <summary>
    /// Zpracování JoinLobby
    /// </summary>
    private static async Task HandleJoinLobbyAsync(ConnectedClient client, JoinLobby message)
    {
        // Získej IP adresu klienta pro lockout mechanismus
        var clientIp = client.Endpoint.Split(':')[0];

        // The IP is taken as everything before the first ':' of the endpoint string, for example
        // "host:port" gives "host". The lobby manager uses it for the join lockout.
        var (lobby, error) = await _lobbyManager.JoinLobbyAsync(
            clientIp,
            client.ClientUuid,
            client.DisplayName,
            message.JoinCode,
            message.Password);

        // Built before registration, so LobbyState reflects the lobby as returned by
        // JoinLobbyAsync.
        var response = new JoinLobbyResponse
        {
            ClientSeq = message.ClientSeq,
            Success = lobby != null,
            LobbyId = lobby?.Settings.LobbyId,
            Error = error,
            LobbyState = lobby?.GetLobbyState()
        };

        if (lobby != null)
        {
            client.Lobby = lobby;
            // Register connection for message routing
            lobby.RegisterConnection(client.ClientUuid, new ClientConnection
            {
                ClientUuid = client.ClientUuid,
                SendAsync = msg => SendToClientAsync(client, msg)
            });
        }

        // Sent whether or not the join succeeded.
        await SendToClientAsync(client, response);
    }

    /// <summary>
    /// Zpracování Reconnect
    /// </summary>
    private static async Task HandleReconnectAsync(ConnectedClient client, Reconnect message)
    {
        // An unknown lobby ID gives an unsuccessful ReconnectResponse, and no snapshot or events
        // are loaded.
        var lobby = _lobbyManager.GetLobby(message.LobbyId);
        if (lobby == null)
        {
            await SendToClientAsync(client, new ReconnectResponse
            {
                Success = false,
                Error = "Lobby neexistuje"
            });
            return;
        }

        // The latest snapshot plus the write-ahead-log events after the client's LastEventId let
        // the client catch up on what it missed.
        var snapshot = _persistence.LoadLatestSnapshot(message.LobbyId);
        // The log is read before the player is re-added, so events caused by AddPlayerAsync itself
        // are not in MissedEvents.
        var events = _persistence.ReadWal(message.LobbyId, message.LastEventId);

        // The new connection is registered under the same UUID, so later lobby messages for this
        // client go to the new stream.
        client.Lobby = lobby;
        // Register connection for message routing
        lobby.RegisterConnection(client.ClientUuid, new ClientConnection
        {
            ClientUuid = client.ClientUuid,
            SendAsync = msg => SendToClientAsync(client, msg)
        });
        // Adds the player back into the lobby under its UUID and display name.
        await lobby.AddPlayerAsync(client.ClientUuid, client.DisplayName, false);

        await SendToClientAsync(client, new ReconnectResponse
        {
            Success = true,
            Snapshot = snapshot,
            MissedEvents = events
        });
    }

    /// <summary>
    /// Spustí HTTP server pro stats
    /// </summary>
    private static async Task RunHttpServerAsync()
    {
        // Stays null if starting fails. The code below then waits for shutdown instead of serving
        // requests.
        HttpListener? listener = null;

        // V Dockeru použíj + pro všechny interface, lokálně jen localhost a 127.0.0.1
        var isDocker = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" ||
                       Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Production";

        // In a container or in Production it binds wildcard hosts on the HTTP port, and otherwise
        // only localhost and 127.0.0.1.
        var prefixes = isDocker
            ? new[] { $"http://+:{_config.HttpPort}/", $"http://*:{_config.HttpPort}/" }
            : new[] { $"http://localhost:{_config.HttpPort}/", $"http://127.0.0.1:{_config.HttpPort}/" };

        // The outer array holds one prefix set, so there is a single attempt. On failure the
        // listener is closed, set to null, and the loop ends.
        foreach (var prefixSet in new[] { prefixes })
        {
            try
            {
                listener = new HttpListener();
                foreach (var prefix in prefixSet)
                    listener.Prefixes.Add(prefix);

                listener.Start();
                _logger.LogInformation("HTTP Stats API naslouchá na portu {Port} (Docker: {IsDocker})", _config.HttpPort, isDocker);
            }
            catch (HttpListenerException ex)
            {
                _logger.LogWarning("Nelze spustit HTTP Stats API: {Error}", ex.Message);
                listener?.Close();
                listener = null;
                continue;
            }
            break; // Úspěšně spuštěno
        }

        // Without a listener the task waits for cancellation instead of returning early, so the
        // HTTP task stays pending like the others.
        if (listener == null)
        {
            _logger.LogWarning("HTTP Stats API není dostupné - nelze otevřít port {Port}. Server běží bez Stats API.", _config.HttpPort);
            try { await Task.Delay(Timeout.Infinite, _cts.Token); }
            catch (OperationCanceledException) { }
            return;
        }

        // The loop ends on cancellation or on an unexpected exception, which is logged. Listener
        // exceptions raised while shutting down are swallowed.
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // GetContextAsync takes no token. The filtered catches below handle the exceptions
                // it may raise once shutdown has begun.
                var context = await listener.GetContextAsync();
                // Each request is handled without awaiting, so a slow handler does not block the
                // accept loop.
                _ = HandleHttpRequestAsync(context);
            }
        }
        catch (HttpListenerException) when (_cts.IsCancellationRequested)
        {
            // Očekáváme při ukončování
        }
        catch (ObjectDisposedException) when (_cts.IsCancellationRequested)
        {
            // Očekáváme při ukončování
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HTTP listener error");
        }
        finally
        {
            listener?.Stop();
        }
    }

    /// <summary>
    /// Zpracování HTTP requestu
    /// </summary>
    private static async Task HandleHttpRequestAsync(HttpListenerContext context)
    {
        // CORS headers allowing any origin are added to every response before routing, including
        // preflight responses.
        var request = context.Request;
        var response = context.Response;

        // CORS headers
        response.Headers.Add("Access-Control-Allow-Origin", "*");
        response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");

        // Preflight requests get 200 with the CORS headers and no body.
        if (request.HttpMethod == "OPTIONS")
        {
            response.StatusCode = 200;
            response.Close();
            return;
        }

        try
        {
            // Routing uses only the URL path. A missing Url falls back to "/", which reaches the
            // 404 branch.
            var path = request.Url?.AbsolutePath ?? "/";

            // Admin panel routes
            if (path.StartsWith("/admin"))
            {
                // The admin panel writes its own response.
                await _adminPanel.HandleRequestAsync(context);
                // A 101 status means the admin panel switched to a WebSocket, so the response is
                // left open and that code closes it.
                if (response.StatusCode != 101) response.Close(); // WebSocket (101) zavírá spojení sám
                return;
            }

            // Statistics API routes
            if (path.StartsWith("/stats/leaderboard"))
            {
                // Checked before the general "/stats/" prefix. Otherwise "leaderboard" would be
                // looked up as a client UUID.
                await HandleLeaderboardAsync(request, response);
            }
            else if (path.StartsWith("/stats/"))
            {
                // /stats/{clientUuid}
                var clientUuid = path[7..];
                // The UUID is the path after the 7-character "/stats/" prefix, so "/stats/abc"
                // gives "abc".
                await HandlePlayerStatsAsync(clientUuid, response);
            }
            else if (path == "/health")
            {
                // Uptime is whole seconds since _startTime, truncated by the long cast.
                var uptime = DateTime.UtcNow - Program._startTime;
                await WriteJsonResponseAsync(response, new
                {
                    status = "ok",
                    version = "1.0.0",
                    uptime = (long)uptime.TotalSeconds,
                    lobbies = _lobbyManager.LobbyCount,
                    players = _lobbyManager.TotalPlayerCount
                });
            }
            else
            {
                response.StatusCode = 404;
                await WriteJsonResponseAsync(response, new { error = "Not found" });
            }

            response.Close();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HTTP error");
            // If writing the 500 fails as well, for example because the headers were already sent,
            // the exception is swallowed.
            try
            {
                response.StatusCode = 500;
                await WriteJsonResponseAsync(response, new { error = "Internal server error" });
                response.Close();
            }
            catch { }
        }
    }

    /// <summary>
    /// Statistiky jednoho hráče
    /// </summary>
    private static async Task HandlePlayerStatsAsync(string clientUuid, HttpListenerResponse response)
    {
        // A UUID with no stored stats gives a 404 with a JSON error body.
        var stats = _statsDb.GetPlayerStats(clientUuid);
        if (stats == null)
        {
            response.StatusCode = 404;
            await WriteJsonResponseAsync(response, new { error = "Player not found" });
            return;
        }

        // Ratios are rounded to two decimals. The other fields are copied as stored, with property
        // names in camelCase.
        var result = new
        {
            clientUuid = stats.ClientUuid,
            displayName = stats.DisplayName,
            totalGames = stats.TotalGames,
            gamesAsCrew = stats.GamesAsCrew,
            gamesAsImpostor = stats.GamesAsImpostor,
            crewWins = stats.CrewWins,
            impostorWins = stats.ImpostorWins,
            crewWinRate = Math.Round(stats.CrewWinRate, 2),
            impostorWinRate = Math.Round(stats.ImpostorWinRate, 2),
            kills = stats.TotalKills,
            deaths = stats.TotalDeaths,
            killDeathRatio = Math.Round(stats.KillDeathRatio, 2),
            tasksCompleted = stats.TasksCompleted,
            avgTasksPerGame = Math.Round(stats.AverageTasksPerGame, 2),
            bodiesReported = stats.BodiesReported,
            emergenciesCalled = stats.EmergencyMeetingsCalled,
            timesVotedOut = stats.TimesVotedOut,
            successfulVotes = stats.SuccessfulVotes,
            playtimeSeconds = stats.TotalPlaytimeSeconds,
            cheatIncidents = stats.CheatIncidents,
            lastSeen = stats.LastSeenUtc
        };

        await WriteJsonResponseAsync(response, result);
    }

    /// <summary>
    /// Leaderboard
    /// </summary>
    private static async Task HandleLeaderboardAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        // A missing sortBy defaults to "total_games". The value is passed to GetLeaderboard
        // unchanged.
        var sortBy = request.QueryString["sortBy"] ?? "total_games";
        var limitStr = request.QueryString["limit"] ?? "100";
        // A missing or unparsable limit becomes 100.
        var limit = int.TryParse(limitStr, out var l) ? l : 100;
        // Caps the row count at 1000, so "limit=5000" gives 1000.
        limit = Math.Min(limit, 1000);

        var leaderboard = _statsDb.GetLeaderboard(sortBy, limit);

        // The leaderboard returns a smaller set of fields than the per-player endpoint.
        var result = leaderboard.Select(s => new
        {
            clientUuid = s.ClientUuid,
            displayName = s.DisplayName,
            totalGames = s.TotalGames,
            crewWins = s.CrewWins,
            impostorWins = s.ImpostorWins,
            kills = s.TotalKills,
            tasksCompleted = s.TasksCompleted
        });

        await WriteJsonResponseAsync(response, result);
    }

    /// <summary>
    /// Zapíše JSON odpověď
    /// </summary>
    private static async Task WriteJsonResponseAsync(HttpListenerResponse response, object data)
    {
        // The content type and length must be set before the body is written, because HttpListener
        // sends headers on the first write.
        response.ContentType = "application/json";
        var json = System.Text.Json.JsonSerializer.Serialize(data, JsonOptions.Default);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        // The length is the UTF-8 byte count rather than the character count, because a character
        // such as "č" takes two bytes.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// Cleanup idle lobby a odpojení
    /// </summary>
    private static async Task RunCleanupLoopAsync()
    {
        // Cancelling the token makes WaitForNextTickAsync throw, which ends the loop as a normal
        // shutdown.
        try
        {
            // The first cleanup runs five minutes after start, not immediately.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                try
                {
                    // An exception in one cleanup pass is logged, and the timer keeps running for
                    // the next pass.
                    await _lobbyManager.CleanupIdleLobbiesAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Chyba při cleanup");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normální ukončení
        }
    }

    /// <summary>
    /// Broadcast pozic v lobby
    /// </summary>
    private static async Task RunBroadcastLoopAsync()
    {
        try
        {
            // The tick interval is the configured broadcast rate in milliseconds.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_config.PositionBroadcastRateMs));
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                // Collects the lobbies of connected clients, skips clients with no lobby, and
                // removes duplicates. For example, three clients in the same lobby give one
                // BroadcastPositions call per tick.
                foreach (var lobby in _clients.Values.Select(c => c.Lobby).OfType<LobbyActor>().Distinct())
                {
                    lobby.BroadcastPositions();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normální ukončení
        }
    }

    #region Network I/O Helpers

    /// <summary>
    /// Reads one frame: a 4-byte big-endian length and then exactly that many bytes. It loops
    /// because ReadAsync may return fewer bytes than asked for. It returns null on end of stream
    /// and on a length that is zero, negative or above MaxPacketSizeBytes.
    /// </summary>
    private static async Task<byte[]?> ReadMessageAsync(NetworkStream stream)
    {
        // Přečti délku (4 bytes, big-endian)
        var lengthBuffer = new byte[4];
        var read = 0;
        while (read < 4)
        {
            var chunk = await stream.ReadAsync(lengthBuffer.AsMemory(read, 4 - read));
            if (chunk == 0) return null;
            read += chunk;
        }

        // The wire order is big-endian, so on little-endian hosts the bytes are reversed before
        // conversion. For example, 00 00 01 00 gives 256.
        if (BitConverter.IsLittleEndian) Array.Reverse(lengthBuffer);
        var length = BitConverter.ToInt32(lengthBuffer, 0);

        // The length is checked before allocating, so the declared size cannot be larger than the
        // configured maximum packet size.
        if (length <= 0 || length > _config.MaxPacketSizeBytes)
        {
            return null;
        }

        // Přečti data
        var buffer = new byte[length];
        var totalRead = 0;
        while (totalRead < length)
        {
            read = await stream.ReadAsync(buffer.AsMemory(totalRead, length - totalRead));
            // A close in the middle of the payload discards the partial frame and returns null,
            // the same as a disconnect.
            if (read == 0) return null;
            totalRead += read;
        }

        return buffer;
    }

    /// <summary>
    /// Used only during the handshake, before a session key exists.
    /// </summary>
    private static async Task SendMessagePlainAsync(NetworkStream stream, Message message)
    {
        var data = MessageSerializer.Serialize(message);
        await SendDataAsync(stream, data);
    }

    /// <summary>
    /// Writes straight to the stream without SendLock, as it does when the handshake sends the
    /// acknowledgement.
    /// </summary>
    private static async Task SendMessageEncryptedAsync(NetworkStream stream, Message message, SessionCrypto session)
    {
        var plain = MessageSerializer.Serialize(message);
        var encrypted = session.Encrypt(plain);
        await SendDataAsync(stream, encrypted);
    }

    /// <summary>
    /// Writes the big-endian length prefix and then the payload, the framing that ReadMessageAsync
    /// expects, and flushes so the frame is sent immediately.
    /// </summary>
    private static async Task SendDataAsync(NetworkStream stream, byte[] data)
    {
        // Prefix s délkou (4 bytes, big-endian)
        var lengthBuffer = BitConverter.GetBytes(data.Length);
        // Mirrors the reversal in ReadMessageAsync so both ends agree on byte order.
        if (BitConverter.IsLittleEndian) Array.Reverse(lengthBuffer);

        await stream.WriteAsync(lengthBuffer);
        await stream.WriteAsync(data);
        await stream.FlushAsync();
    }

    /// <summary>
    /// Used by the message handlers and by the SendAsync delegates registered with lobbies.
    /// </summary>
    private static async Task SendToClientAsync(ConnectedClient client, Message message)
    {
        // Clients with no session or stream get nothing.
        if (client.Session == null || client.Stream == null) return;

        var plain = MessageSerializer.Serialize(message);
        var encrypted = client.Session.Encrypt(plain);

        // Serialisation and encryption happen before the lock. The lock only serialises writes, so
        // two frames sent at once to the same client cannot interleave their bytes on the stream.
        lock (client.SendLock)
        {
            // Synchronní zápis s lock (jednoduchý způsob)
            try
            {
                // Waits synchronously because await is not allowed inside a lock block. A write
                // error is logged and not passed to the caller.
                SendDataAsync(client.Stream, encrypted).Wait();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Chyba při odesílání do {Uuid}", client.ClientUuid);
            }
        }
    }

    #endregion
}

/// <summary>
/// Připojený klient
/// </summary>
class ConnectedClient
{
    /// <summary>
    /// The identity used as the key for lobby membership, connection registration and stats.
    /// </summary>
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public required string Endpoint { get; set; }
    /// <summary>
    /// Session and Stream are nullable, and SendToClientAsync sends nothing while either of them is
    /// null.
    /// </summary>
    public SessionCrypto? Session { get; set; }
    public NetworkStream? Stream { get; set; }
    /// <summary>
    /// Null until a create, join or reconnect succeeds. Messages that need a lobby are refused
    /// while it is null.
    /// </summary>
    public LobbyActor? Lobby { get; set; }
    /// <summary>
    /// A separate lock object for each client, so writes to different clients never wait on each
    /// other.
    /// </summary>
    public object SendLock { get; } = new();
}
