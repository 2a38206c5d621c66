/*
 * Builds a LobbyManager with real StatsDb, Persistence and OverpassService instances in a
 * throwaway folder, with short timers and Overpass turned off. WithPlayersAsync creates one lobby
 * and joins the other players. Connect gives each player an inbox channel that their
 * ClientConnection writes to. The send helpers call LobbyActor.HandleMessageAsync directly, and
 * the WaitFor helpers read the player's inbox until a matching message arrives. Dispose archives
 * every lobby before it deletes the folder.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneZa.Server.Tests;

/// <summary>
/// A LobbyManager with one lobby, joined as Program joins them: each player has a ClientConnection whose
/// messages land in the player's inbox.
/// </summary>
public sealed class LobbyHarness : IDisposable
{
    /// <summary>
    /// Filled only by Connect. Waiting on a player that never connected throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Channel<Message>> _inboxes = new();

    /// <summary>
    /// Each harness gets its own temp folder, which Dispose deletes.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("draneza-lobby-").FullName;
    public ServerConfig Config { get; }
    public StatsDb Stats { get; }
    public Persistence Persistence { get; }
    public LobbyManager Manager { get; }
    public LobbyActor Lobby { get; private set; } = null!;
    public string JoinCode { get; private set; } = "";

    /// <summary>
    /// Short timers, no Overpass.
    /// </summary>
    public LobbyHarness(Action<ServerConfig>? configure = null)
    {
        // Timers are in milliseconds and kept short so that meetings finish within a test's 5 s
        // wait. A zero emergency cooldown allows back-to-back meetings.
        Config = new ServerConfig
        {
            DataPath = Path.Combine(Folder, "data"),
            OverpassEnabled = false,
            ArrivalBaseMs = 300,
            DiscussionPhaseMs = 300,
            VotingPhaseMs = 900,
            KillCooldownMs = 1000,
            EmergencyMeetingCooldownMs = 0
        };
        // Runs after the defaults and before the services are built, so any overrides reach all of
        // them.
        configure?.Invoke(Config);
        ILoggerFactory loggers = NullLoggerFactory.Instance;
        Stats = new StatsDb(Path.Combine(Config.DataPath, "stats.db"), loggers.CreateLogger<StatsDb>());
        Persistence = new Persistence(Config, loggers.CreateLogger<Persistence>());
        var overpass = new OverpassService(Config, loggers.CreateLogger<OverpassService>());
        Manager = new LobbyManager(Config, loggers, Stats, Persistence, overpass);
    }

    /// <summary>
    /// The first player creates the lobby, the others join it by its code.
    /// </summary>
    public async Task<LobbyHarness> WithPlayersAsync(params string[] players)
    {
        // The first name is used as both uuid and display name. A radius of 5 and no tasks keep
        // setup small.
        var (lobby, joinCode, _) = await Manager.CreateLobbyAsync(players[0], players[0], new CreateLobby { PlayAreaRadius = 5, TaskCount = 0 });
        (Lobby, JoinCode) = (lobby!, joinCode!);
        // The creator is only registered for messages after the lobby exists.
        Connect(players[0]);
        foreach (var player in players.Skip(1))
            Assert.Null((await JoinAsync(player)).Error);
        return this;
    }

    public async Task<(LobbyActor? Lobby, string? Error)> JoinAsync(string player, string? code = null, string? password = null)
    {
        // Defaults to the harness's own join code, so a different code or password can be tested.
        var result = await Manager.JoinLobbyAsync("127.0.0.1", player, player, code ?? JoinCode, password);
        // A failed join creates no inbox, so waiting on that player would throw.
        if (result.Lobby != null) Connect(player);
        return result;
    }

    private void Connect(string player)
    {
        // A reconnect replaces the inbox, and unread messages in the old one are lost.
        var inbox = _inboxes[player] = Channel.CreateUnbounded<Message>();
        Lobby.RegisterConnection(player, new ClientConnection
        {
            ClientUuid = player,
            SendAsync = message => inbox.Writer.WriteAsync(message).AsTask()
        });
    }

    public Task SendAsync(string player, Message message) => Lobby.HandleMessageAsync(player, message);

    /// <summary>
    /// Sends a message and returns the player's Ack for it.
    /// </summary>
    public async Task<Ack> SendForAckAsync(string player, Message message)
    {
        // The random sequence number lets the matching Ack be found among the player's other
        // messages.
        message.ClientSeq = Random.Shared.Next(1, int.MaxValue);
        await SendAsync(player, message);
        return await WaitForAsync<Ack>(player, a => a.AckedSeq == message.ClientSeq);
    }

    public Task MoveAsync(string player, Position position) => SendAsync(player, new UpdatePosition { Position = position });

    /// <summary>
    /// Skips the player's messages until one of type T that matches arrives.
    /// </summary>
    public async Task<T> WaitForAsync<T>(string player, Func<T, bool>? match = null, int timeoutMs = 5000) where T : Message
    {
        // When the timeout passes, ReadAsync throws OperationCanceledException and the test fails.
        using var cts = new CancellationTokenSource(timeoutMs);
        while (true)
        {
            var message = await _inboxes[player].Reader.ReadAsync(cts.Token);
            // Messages that do not match are consumed and dropped, so a later wait cannot see
            // them.
            if (message is T typed && (match == null || match(typed)))
                return typed;
        }
    }

    public Task<GameEvent> WaitForEventAsync(string player, string eventType, int timeoutMs = 5000) =>
        WaitForAsync<GameEvent>(player, e => e.EventType == eventType, timeoutMs);

    /// <summary>
    /// StartGame by the owner, every player confirms the map; returns each player's role and tasks.
    /// </summary>
    public async Task<Dictionary<string, RoleAssignedPayload>> StartGameAsync()
    {
        var players = _inboxes.Keys.ToList();
        // The first inbox key sends StartGame, and its Ack must report success.
        Assert.True((await SendForAckAsync(players[0], new StartGame())).Success);
        foreach (var player in players)
        {
            // Every player has to see MapDataReady and confirm it before roles are handed out.
            await WaitForEventAsync(player, "MapDataReady");
            await SendAsync(player, new MapDataReceived());
        }
        var roles = new Dictionary<string, RoleAssignedPayload>();
        foreach (var player in players)
            roles[player] = (RoleAssignedPayload)(await WaitForEventAsync(player, "RoleAssigned")).Payload!;
        return roles;
    }

    public void Dispose()
    {
        // Archiving and closing each lobby waits synchronously, because Dispose cannot be async.
        foreach (var lobby in Manager.GetAllLobbies()) lobby.ArchiveAndCloseAsync().Wait();
        Stats.Dispose();
        // Clearing the SQLite pools releases the open database file so the folder can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that is still locked is left behind instead of failing the test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
