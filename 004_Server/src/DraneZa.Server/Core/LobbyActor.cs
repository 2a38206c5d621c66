/*
 * Runs one game lobby as an actor. Public methods and background timers turn requests into
 * LobbyAction records on an unbounded channel. A single loop, started in the constructor, handles
 * those records one at a time, so players, bodies, tasks, meetings and sabotages change only on
 * that loop. Each state change becomes a GameEvent that is first appended to the write-ahead log
 * through Persistence and then sent to every registered connection; snapshots are saved after
 * enough events or enough time. Phases run Lobby, Loading, Playing, Meeting and Ended, and
 * ReturnToLobby leads back to Lobby.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Actor reprezentující jednu herní lobby - jedno vlákno pro všechny operace v lobby
/// </summary>
public class LobbyActor : IDisposable
{
    private readonly string _lobbyId;
    private readonly ServerConfig _config;
    private readonly ILogger<LobbyActor> _logger;
    private readonly StatsDb _statsDb;
    private readonly Persistence _persistence;
    private readonly GameLogic _gameLogic;
    private readonly AntiCheat _antiCheat;
    private readonly OverpassService? _overpassService;

    /// <summary>
    /// Feeds the processing loop. There are many writers (the public API and the timer tasks) but
    /// only one reader, which matches the channel options set in the constructor.
    /// </summary>
    private readonly Channel<LobbyAction> _actionChannel;
    /// <summary>
    /// Its token is passed to both the channel reader and the writer. Cancelling it ends the
    /// processing loop and makes any later EnqueueAsync call throw OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Kept so ArchiveAndCloseAsync can wait for the loop to finish before it writes the final
    /// snapshot.
    /// </summary>
    private readonly Task _processingTask;

    /// <summary>
    /// Keyed by client UUID and changed only on the actor loop. Add and remove also lock it, so
    /// that BroadcastPositions, which runs outside the loop, can copy it under the same lock.
    /// </summary>
    private readonly Dictionary<string, Player> _players = new();
    /// <summary>
    /// Concurrent because RegisterConnection and UnregisterConnection write it directly from caller
    /// threads rather than through the channel. A player in _players with no entry here is skipped
    /// by SendTo and by broadcasts.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientConnection> _connections = new();
    private readonly List<Body> _bodies = new();
    /// <summary>
    /// Holds every task handed out in the current game, built by concatenating the crew's
    /// per-player lists. CheckWinConditions and GetTasks read it.
    /// </summary>
    private readonly List<GameTask> _tasks = new();

    private GamePhase _phase = GamePhase.Lobby;
    private Meeting? _currentMeeting;
    private Sabotage? _currentSabotage;
    /// <summary>
    /// Start time of the latest sabotage, used only by the cooldown check in ProcessStartSabotage;
    /// meetings leave it untouched.
    /// </summary>
    private DateTime? _lastSabotageTime;
    /// <summary>
    /// Updated by HandleMessageAsync on the caller's thread, so it marks the latest incoming
    /// message even before the actor has handled it.
    /// </summary>
    private DateTime _lastActivity = DateTime.UtcNow;
    private DateTime _lastSnapshotTime = DateTime.UtcNow;
    /// <summary>
    /// _eventId and _serverSeq are incremented only together in CreateEvent, so they stay equal;
    /// the first event gets 1 for both.
    /// </summary>
    private long _eventId;
    private long _serverSeq;
    /// <summary>
    /// Counts events written to the WAL since the last snapshot; CheckSnapshot compares it with
    /// SnapshotEvents.
    /// </summary>
    private int _snapshotEventCounter;

    // Tracking players who have confirmed receiving map data
    private readonly HashSet<string> _playersWithMapData = new();

    public LobbySettings Settings { get; }
    /// <summary>
    /// These getters read actor fields directly on the caller's thread, without going through the
    /// channel.
    /// </summary>
    public GamePhase Phase => _phase;
    public int PlayerCount => _players.Count;
    public DateTime LastActivity => _lastActivity;
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public string LobbyId => _lobbyId;
    public string JoinCode => Settings.JoinCode;
    public DateTime? PhaseEndTime { get; private set; }
    public Sabotage? ActiveSabotage => _currentSabotage;
    public MapData? MapData => Settings.MapData;

    public LobbyActor(
        string lobbyId,
        LobbySettings settings,
        ServerConfig config,
        ILogger<LobbyActor> logger,
        StatsDb statsDb,
        Persistence persistence,
        OverpassService? overpassService = null)
    {
        _lobbyId = lobbyId;
        Settings = settings;
        _config = config;
        _logger = logger;
        _statsDb = statsDb;
        _persistence = persistence;
        _overpassService = overpassService;
        // GameLogic and AntiCheat are built per lobby from the same config and logger, so their
        // internal state, if any, is not shared between lobbies.
        _gameLogic = new GameLogic(config, logger, overpassService);
        _antiCheat = new AntiCheat(config, logger);

        // Nastav Emergency Meeting Location na střed mapy
        Settings.EmergencyMeetingLocation = Settings.PlayAreaCenter;

        // Unbounded, so writes never wait for space; only cancellation of the token can make a
        // write fail.
        _actionChannel = Channel.CreateUnbounded<LobbyAction>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        // The loop starts immediately on the thread pool, so actions can be queued as soon as the
        // constructor returns.
        _processingTask = Task.Run(ProcessActionsAsync);

        _logger.LogInformation("LobbyActor vytvořen: {LobbyId}", lobbyId);
    }

    /// <summary>
    /// Přidá hráče do lobby
    /// </summary>
    public async Task AddPlayerAsync(string clientUuid, string displayName, bool isOwner)
    {
        // The caller awaits this until the actor has processed the add, unlike HandleMessageAsync
        // and RemovePlayerAsync, which return once the action is queued.
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the actor loop when TrySetResult is called there.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await EnqueueAsync(new AddPlayerAction
        {
            ClientUuid = clientUuid,
            DisplayName = displayName,
            IsOwner = isOwner,
            Completion = completion
        });
        await completion.Task;
    }

    /// <summary>
    /// Registruje připojení hráče
    /// </summary>
    public void RegisterConnection(string clientUuid, ClientConnection connection)
    {
        // The indexer replaces any earlier connection for the same UUID, so a reconnecting
        // client's new connection takes over.
        _connections[clientUuid] = connection;
    }

    /// <summary>
    /// Odregistruje připojení hráče
    /// </summary>
    public void UnregisterConnection(string clientUuid)
    {
        // Only the connection is removed; the Player stays in the lobby until a RemovePlayerAction
        // is processed.
        _connections.TryRemove(clientUuid, out _);
    }

    /// <summary>
    /// Zpracuje zprávu od hráče
    /// </summary>
    public async Task HandleMessageAsync(string clientUuid, Message message)
    {
        _lastActivity = DateTime.UtcNow;

        // Returns once queued. Handling and the ack to the client happen later, on the actor loop.
        await EnqueueAsync(new HandleMessageAction
        {
            ClientUuid = clientUuid,
            Message = message
        });
    }

    /// <summary>
    /// Odebere hráče z lobby
    /// </summary>
    public async Task RemovePlayerAsync(string clientUuid, string? reason = null)
    {
        // Returns once queued. The actor may still be busy with earlier actions, and a UUID that
        // is no longer present is ignored when the action runs.
        await EnqueueAsync(new RemovePlayerAction
        {
            ClientUuid = clientUuid,
            Reason = reason
        });
    }

    /// <summary>
    /// Získá stav lobby
    /// </summary>
    public LobbyState GetLobbyState()
    {
        // Built on the caller's thread from live fields. MapDataReady is true once a payload
        // exists, or immediately when Overpass is off, so clients are not told to wait for map
        // data that will never be fetched. For example, Overpass on with no payload yet gives
        // false.
        return new LobbyState
        {
            LobbyId = _lobbyId,
            JoinCode = Settings.JoinCode,
            OwnerId = _players.Values.FirstOrDefault(p => p.IsOwner)?.ClientUuid,
            Phase = _phase,
            Players = _players.Values.Select(p => new PlayerInfo
            {
                ClientUuid = p.ClientUuid,
                DisplayName = p.DisplayName,
                IsOwner = p.IsOwner,
                IsReady = p.IsReady,
                State = p.State
            }).ToList(),
            PlayAreaCenter = Settings.PlayAreaCenter,
            PlayAreaRadius = Settings.PlayAreaRadius,
            ImpostorCount = Settings.ImpostorCount,
            HasPassword = !string.IsNullOrEmpty(Settings.Password),
            CreatedAt = _lastActivity,
            // Send map data to clients when available (for fallback gray area rendering)
            // Include MapDataReady flag so clients know when to show the map
            MapData = Settings.MapDataPayload,
            MapDataReady = Settings.MapDataPayload != null || !Settings.OverpassEnabled
        };
    }

    /// <summary>
    /// Získá informace o hráčích pro Admin Web
    /// </summary>
    public IEnumerable<AdminPlayerInfo> GetPlayers()
    {
        // Select is lazy, so each player's row is built when the caller enumerates, from the state
        // at that moment rather than at call time. KillCooldownEnd is LastKillTime plus
        // KillCooldownMs: 12:00:00 with 30000 gives 12:00:30. It is null when no kill time is
        // recorded.
        return _players.Values.Select(p =>
        {
            var info = new AdminPlayerInfo
            {
                PlayerId = p.ClientUuid,
                DisplayName = p.DisplayName,
                State = p.State,
                Role = p.Role,
                Position = p.Position,
                IsHost = p.IsOwner,
                CheatScore = p.CheatScore,
                KillCooldownEnd = p.LastKillTime?.AddMilliseconds(_config.KillCooldownMs)
            };

            // Hlasování
            if (_currentMeeting?.Votes.TryGetValue(p.ClientUuid, out var vote) == true)
            {
                // Filled only while a meeting is open and this player has voted; otherwise
                // VotedFor keeps its default.
                info.VotedFor = vote;
            }

            return info;
        });
    }

    /// <summary>
    /// Získá informace o taskách pro Admin Web
    /// </summary>
    public IEnumerable<AdminTaskInfo> GetTasks()
    {
        // Sestavit slovník task -> kdo ho dokončil
        var completedByTask = new Dictionary<string, HashSet<string>>();
        
        // Inverts each player's CompletedTaskIds into a map from task id to the set of completers,
        // so each task row below needs one lookup. A task id completed by two players lists both.
        foreach (var player in _players.Values)
        {
            foreach (var taskId in player.CompletedTaskIds)
            {
                if (!completedByTask.ContainsKey(taskId))
                    completedByTask[taskId] = new HashSet<string>();
                    
                completedByTask[taskId].Add(player.ClientUuid);
            }
        }
        
        // Tasks nobody has finished get a fresh empty set rather than null. Like GetPlayers, the
        // projection runs lazily when enumerated.
        return _tasks.Select(t => new AdminTaskInfo
        {
            TaskId = t.TaskId,
            Name = t.Name,
            Location = t.Location,
            CompletedBy = completedByTask.TryGetValue(t.TaskId, out var completers) 
                ? completers 
                : new HashSet<string>()
        });
    }

    /// <summary>
    /// Získá informace o těleček pro Admin Web
    /// </summary>
    public IEnumerable<AdminBodyInfo> GetBodies()
    {
        // ReportedAt is non-null exactly for bodies flagged Reported.
        return _bodies.Select(b => new AdminBodyInfo
        {
            VictimId = b.VictimId,
            Position = b.Location,
            ReportedAt = b.Reported ? DateTime.UtcNow : null
        });
    }

    /// <summary>
    /// Získá aktuální hlasy v meetingu
    /// </summary>
    public Dictionary<string, string>? GetVotes()
    {
        // Returns the meeting's Votes dictionary itself, or null when no meeting is open.
        return _currentMeeting?.Votes;
    }

    /// <summary>
    /// Odešle systémovou zprávu všem hráčům v lobby
    /// </summary>
    public void BroadcastSystemMessage(string message)
    {
        // Runs on the caller's thread rather than the actor loop, creating, persisting and sending
        // the event directly; it also counts toward the next snapshot.
        var evt = CreateEvent("SystemMessage", "server", new SystemMessagePayload
        {
            Message = message,
            Timestamp = DateTime.UtcNow
        });
        PersistAndBroadcast(evt);
        _logger.LogInformation("System message broadcast to lobby {LobbyId}: {Message}", _lobbyId, message);
    }

    /// <summary>
    /// Kickne hráče
    /// </summary>
    public bool TryKickPlayer(string playerId, string reason)
    {
        // Membership is checked here only to pick the return value. The queued removal checks
        // again on the loop, so true means the kick was queued, not that it already took effect.
        if (!_players.ContainsKey(playerId))
            return false;

        _ = RemovePlayerAsync(playerId, reason);
        return true;
    }

    /// <summary>
    /// Archivuje a zavře lobby
    /// </summary>
    public async Task ArchiveAndCloseAsync()
    {
        // Cancelling ends ReadAllAsync with OperationCanceledException, which the loop catches;
        // actions still queued are not processed. Awaiting the loop first means the snapshot and
        // archive run after the last action has finished, with no concurrent writer.
        _cts.Cancel();
        await _processingTask;

        // Uložit finální snapshot
        SaveSnapshot();

        // Archivovat WAL
        _persistence.ArchiveLobby(_lobbyId);
    }

    #region Action Processing

    private async Task EnqueueAsync(LobbyAction action)
    {
        // With an unbounded channel the write completes at once unless the token is cancelled, in
        // which case the caller gets OperationCanceledException.
        await _actionChannel.Writer.WriteAsync(action, _cts.Token);
    }

    /// <summary>
    /// Awaits each action fully before reading the next. Even an action that awaits I/O, such as
    /// the map fetch in StartGame, therefore holds back every later action. A failing action is
    /// logged and skipped; only cancellation ends the loop.
    /// </summary>
    private async Task ProcessActionsAsync()
    {
        try
        {
            await foreach (var action in _actionChannel.Reader.ReadAllAsync(_cts.Token))
            {
                try
                {
                    await ProcessActionAsync(action);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Chyba při zpracování akce {Action}", action.GetType().Name);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("LobbyActor {LobbyId} ukončen", _lobbyId);
        }
    }

    /// <summary>
    /// Dispatches by action type, signals the action's Completion if it has one, then checks
    /// whether a snapshot is due. Timer-posted meeting actions carry a MeetingId and are dropped
    /// when it no longer matches, so a timer left over from an earlier meeting cannot close or
    /// check a newer one.
    /// </summary>
    private async Task ProcessActionAsync(LobbyAction action)
    {
        try
        {
            switch (action)
            {
                case AddPlayerAction addPlayer:
                    ProcessAddPlayer(addPlayer);
                    break;
                case RemovePlayerAction removePlayer:
                    ProcessRemovePlayer(removePlayer);
                    break;
                case HandleMessageAction handleMessage:
                    await ProcessMessageAsync(handleMessage);
                    break;
                case CloseMeetingAction closeMeeting:
                    if (_currentMeeting?.MeetingId == closeMeeting.MeetingId)
                        CloseMeeting();
                    break;
                case CheckMeetingArrivalAction checkArrival:
                    if (_currentMeeting?.MeetingId == checkArrival.MeetingId)
                        CheckAllPlayersArrival();
                    break;
                case RepairCompleteAction repairComplete:
                    ProcessRepairComplete(repairComplete);
                    break;
                case SabotageMeltdownAction sabotageMeltdown:
                    ProcessSabotageMeltdown(sabotageMeltdown);
                    break;
                case SabotageExpireAction sabotageExpire:
                    ProcessSabotageExpire(sabotageExpire);
                    break;
            }

            // Signalled only after the whole handler has run, including any awaited I/O.
            action.Completion?.TrySetResult();
        }
        catch (Exception ex)
        {
            // The exception fails the waiting AddPlayerAsync caller and is rethrown to the loop
            // for logging; the snapshot check below is skipped for this action.
            action.Completion?.TrySetException(ex);
            throw;
        }

        // Kontrola snapshotu
        CheckSnapshot();
    }

    #endregion

    #region Player Management

    /// <summary>
    /// A known UUID counts as a reconnect: only ConnectedAt moves, no event is sent, and name and
    /// owner flag stay unchanged. ElectNewOwner and EndGame playtime both use ConnectedAt, so a
    /// reconnect makes the player the newest for owner election and restarts their playtime count.
    /// </summary>
    private void ProcessAddPlayer(AddPlayerAction action)
    {
        if (_players.ContainsKey(action.ClientUuid))
        {
            // Reconnect scénář
            _players[action.ClientUuid].ConnectedAt = DateTime.UtcNow;
            _logger.LogInformation("Hráč {Uuid} reconnected", action.ClientUuid);
        }
        else
        {
            // New players start at the play-area center until their first position update.
            var player = new Player
            {
                ClientUuid = action.ClientUuid,
                DisplayName = action.DisplayName,
                IsOwner = action.IsOwner,
                Position = Settings.PlayAreaCenter,
                ConnectedAt = DateTime.UtcNow
            };

            // Locked so that BroadcastPositions, which enumerates _players off the loop, never
            // sees the dictionary mid-change.
            lock (_players)
                _players[action.ClientUuid] = player;

            // Zajistit že hráč existuje v DB
            _statsDb.EnsurePlayerExists(action.ClientUuid, action.DisplayName);

            // Event: hráč se připojil
            var evt = CreateEvent("PlayerJoined", action.ClientUuid, new PlayerJoinedPayload
            {
                ClientUuid = action.ClientUuid,
                DisplayName = action.DisplayName
            });
            // Sent to every registered connection, which already includes the joining client if it
            // registered before this action ran.
            PersistAndBroadcast(evt);

            _logger.LogInformation("Hráč {Uuid} ({Name}) přidán do lobby", action.ClientUuid, action.DisplayName);
        }
    }

    /// <summary>
    /// Drops the player, its connection and its map-data confirmation, then announces the leave.
    /// During Loading a departure can finish the wait: with three players and two confirmed, the
    /// unconfirmed one leaving gives 2 &gt;= 2 and the game starts.
    /// </summary>
    private void ProcessRemovePlayer(RemovePlayerAction action)
    {
        if (!_players.TryGetValue(action.ClientUuid, out var player))
            return;

        var wasOwner = player.IsOwner;
        lock (_players)
            _players.Remove(action.ClientUuid);
        _connections.TryRemove(action.ClientUuid, out _);
        _playersWithMapData.Remove(action.ClientUuid);

        var evt = CreateEvent("PlayerLeft", action.ClientUuid, new PlayerLeftPayload
        {
            ClientUuid = action.ClientUuid,
            Reason = action.Reason
        });
        // The connection was removed first, so the departing client does not receive its own
        // PlayerLeft. It is broadcast before any owner election, so clients see the leave before
        // HostChanged.
        PersistAndBroadcast(evt);

        // Pokud odešel owner, předat ownership
        if (wasOwner && _players.Count > 0)
        {
            // Runs only when the owner left and someone remains; an empty lobby keeps no owner.
            ElectNewOwner();
        }

        // Pokud ve fázi načítání už všichni zbývající hráči potvrdili mapová data, hra začne
        if (_phase == GamePhase.Loading && _players.Count > 0 && _playersWithMapData.Count >= _players.Count)
            StartGameAfterMapDataLoaded();

        _logger.LogInformation("Hráč {Uuid} opustil lobby: {Reason}", action.ClientUuid, action.Reason);
    }

    /// <summary>
    /// Picks the earliest ConnectedAt, breaking ties by UUID order: A at 10:00 and B at 09:59 gives
    /// B. previousOwnerId is read before the flags are cleared. Since the departed owner is already
    /// removed, it comes out as "none" unless another player is still flagged.
    /// </summary>
    private void ElectNewOwner()
    {
        // Nejstarší připojený hráč přebírá ownership
        var newOwner = _players.Values
            .OrderBy(p => p.ConnectedAt)
            .ThenBy(p => p.ClientUuid)
            .FirstOrDefault();

        if (newOwner != null)
        {
            var previousOwnerId = _players.Values.FirstOrDefault(p => p.IsOwner)?.ClientUuid ?? "none";

            // Every flag is cleared first, so exactly one owner remains afterwards.
            foreach (var p in _players.Values)
                p.IsOwner = false;

            newOwner.IsOwner = true;

            var evt = CreateEvent("HostChanged", newOwner.ClientUuid, new HostChangedPayload
            {
                NewHostId = newOwner.ClientUuid,
                PreviousHostId = previousOwnerId
            });
            PersistAndBroadcast(evt);

            _logger.LogInformation("Nový owner: {Uuid}", newOwner.ClientUuid);
        }
    }

    #endregion

    #region Message Processing

    /// <summary>
    /// Unknown senders are logged and dropped without an ack. Otherwise the ack starts as a success
    /// that echoes the client's ClientSeq. Handlers that take it by ref turn it into an error, and
    /// it is sent once at the end.
    /// </summary>
    private async Task ProcessMessageAsync(HandleMessageAction action)
    {
        var clientUuid = action.ClientUuid;
        var message = action.Message;

        if (!_players.TryGetValue(clientUuid, out var player))
        {
            _logger.LogWarning("Zpráva od neznámého hráče: {Uuid}", clientUuid);
            return;
        }

        var ack = new Ack
        {
            AckedSeq = message.ClientSeq,
            Success = true
        };

        // StartGame, Ping and LeaveLobby return early. StartGame sends its own ack, Ping is
        // answered by Pong alone, and LeaveLobby gets no ack because the player is about to be
        // removed.
        switch (message)
        {
            case UpdatePosition updatePosition:
                ProcessUpdatePosition(player, updatePosition);
                break;

            case StartGame startGame:
                await ProcessStartGame(player, startGame, ack);
                return;

            case KillAttempt killAttempt:
                ProcessKillAttempt(player, killAttempt, ref ack);
                break;

            case ReportBody reportBody:
                ProcessReportBody(player, reportBody, ref ack);
                break;

            case CallEmergencyMeeting callMeeting:
                ProcessEmergencyMeeting(player, callMeeting, ref ack);
                break;

            case CastVote castVote:
                ProcessCastVote(player, castVote, ref ack);
                break;

            case TaskComplete taskComplete:
                ProcessTaskComplete(player, taskComplete, ref ack);
                break;

            case Ping ping:
                // Carries both the client's time and server Unix milliseconds, so round trip and
                // clock offset can be worked out from a single reply.
                var pong = new Pong
                {
                    ClientTime = ping.ClientTime,
                    ServerTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                SendTo(clientUuid, pong);
                return;

            case LeaveLobby:
                // Queues the removal behind this action instead of running it inline. The
                // unbounded channel accepts the write at once, so awaiting here does not stall the
                // loop.
                await RemovePlayerAsync(clientUuid, "Hráč opustil");
                return;

            case KickPlayer kickPlayer:
                ProcessKickPlayer(player, kickPlayer, ref ack);
                break;

            case StartSabotage startSabotage:
                ProcessStartSabotage(player, startSabotage, ref ack);
                break;

            case ActivateRepairStation activateRepair:
                ProcessActivateRepairStation(player, activateRepair, ref ack);
                break;

            case DeactivateRepairStation deactivateRepair:
                ProcessDeactivateRepairStation(player, deactivateRepair, ref ack);
                break;

            case MapDataReceived mapDataReceived:
                ProcessMapDataReceived(player, mapDataReceived, ref ack);
                break;

            case ReturnToLobby returnToLobby:
                ProcessReturnToLobby(player, ref ack);
                break;
        }

        // Sent after any events the handler broadcast, so a client receives the resulting event
        // before the ack for its own action.
        SendTo(clientUuid, ack);
    }

    /// <summary>
    /// Movement is rejected only when ValidateMovement reported a violation and the player's
    /// CheatStatus is Kicked; any other violation still lets the position through. Arrival at an
    /// open meeting is checked on every update, including for dead players, unlike
    /// CheckAllPlayersArrival, which looks at alive players only.
    /// </summary>
    private void ProcessUpdatePosition(Player player, UpdatePosition message)
    {
        // Anti-cheat check
        var violation = _antiCheat.ValidateMovement(player, message.Position);
        if (violation != null && player.CheatStatus == CheatStatus.Kicked)
        {
            _statsDb.IncrementCheatIncidents(player.ClientUuid);
            // Fire-and-forget: the removal runs later as its own action.
            _ = RemovePlayerAsync(player.ClientUuid, "Anti-cheat kick");
            return;
        }

        player.Position = message.Position;
        player.LastPositionUpdate = DateTime.UtcNow;

        // Kontrola dorazení na meeting
        if (_currentMeeting != null && !_currentMeeting.ArrivedPlayers.Contains(player.ClientUuid))
        {
            if (_gameLogic.CheckPlayerArrival(player, _currentMeeting))
            {
                var evt = CreateEvent("PlayerArrivedAtMeeting", player.ClientUuid, new PlayerArrivedAtMeetingPayload
                {
                    ClientUuid = player.ClientUuid,
                    MeetingId = _currentMeeting.MeetingId
                });
                PersistAndBroadcast(evt);
            }
        }
    }

    /// <summary>
    /// Requires the owner, the Lobby phase and at least two players. Each failure sends its own ack
    /// because the caller returns straight after this method. On success the phase becomes Loading,
    /// the ack is sent, and the map fetch is awaited on the actor loop, so other actions wait until
    /// it ends. The game starts later, once every player has confirmed with MapDataReceived.
    /// </summary>
    private async Task ProcessStartGame(Player player, StartGame message, Ack ack)
    {
        if (!player.IsOwner)
        {
            ack.Success = false;
            ack.Error = "Pouze owner může spustit hru";
            SendTo(player.ClientUuid, ack);
            return;
        }

        if (_phase != GamePhase.Lobby)
        {
            ack.Success = false;
            ack.Error = "Hra již probíhá";
            SendTo(player.ClientUuid, ack);
            return;
        }

        if (_players.Count < 2)
        {
            ack.Success = false;
            ack.Error = "Minimum 2 hráči";
            SendTo(player.ClientUuid, ack);
            return;
        }

        // Transition to Loading phase - DO NOT start the game yet
        _phase = GamePhase.Loading;
        // Confirmations from an earlier round must not count toward this one.
        _playersWithMapData.Clear();

        // Event: Loading phase started
        var loadingEvt = CreateEvent("GameStarting", player.ClientUuid, new GameStartingPayload
        {
            Message = "Načítám mapová data..."
        });
        PersistAndBroadcast(loadingEvt);
        ack.Success = true;
        SendTo(player.ClientUuid, ack);

        _logger.LogInformation("Lobby {LobbyId} entering loading phase, fetching map data", _lobbyId);

        try
        {
            // Fetch map data BEFORE starting the game
            if (_overpassService != null && Settings.OverpassEnabled)
            {
                // Fetched only when a service was supplied and the lobby enabled Overpass;
                // otherwise MapData keeps whatever value Settings already held.
                var mapData = await _overpassService.FetchMapDataAsync(Settings.PlayAreaCenter, Settings.PlayAreaRadius);
                Settings.MapData = mapData;
                _logger.LogInformation("Lobby {LobbyId} map data loaded: {Buildings} buildings, {Pathways} pathways, {POIs} POIs",
                    _lobbyId,
                    mapData?.Buildings?.Count ?? 0,
                    mapData?.Pathways?.Count ?? 0,
                    mapData?.PointsOfInterest?.Count ?? 0);
            }

            // Convert MapData to MapDataPayload for distribution
            var mapDataPayload = Settings.MapData != null 
                ? MapDataPayload.FromMapData(Settings.MapData) 
                : null;
            // Stored in Settings so that GetLobbyState gives the same payload to clients that ask
            // later and reports MapDataReady as true.
            Settings.MapDataPayload = mapDataPayload;

            // Broadcast map data to ALL players
            var mapDataEvt = CreateEvent("MapDataReady", player.ClientUuid, new MapDataReadyPayload
            {
                MapData = mapDataPayload,
                PlayAreaCenter = Settings.PlayAreaCenter,
                PlayAreaRadius = Settings.PlayAreaRadius
            });
            // The phase is already Loading, so MapDataReceived messages that players send after
            // this arrives are accepted.
            PersistAndBroadcast(mapDataEvt);

            _logger.LogInformation("Lobby {LobbyId} map data distributed to {Count} players, waiting for confirmations",
                _lobbyId, _players.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch map data for lobby {LobbyId}", _lobbyId);
            
            // Return to lobby phase on error
            _phase = GamePhase.Lobby;
            
            // Uses an anonymous payload. The phase has already been put back to Lobby, so the
            // owner can send StartGame again.
            var errorEvt = CreateEvent("MapDataError", player.ClientUuid, new
            {
                Message = "Nepodařilo se načíst mapová data"
            });
            PersistAndBroadcast(errorEvt);
        }
    }

    /// <summary>
    /// Confirmations are kept by UUID in a set, so repeats from one player add nothing. Example
    /// with three players: the first two confirmations broadcast 1/3 and 2/3, and the third reaches
    /// 3 &gt;= 3 and starts the game.
    /// </summary>
    private void ProcessMapDataReceived(Player player, MapDataReceived message, ref Ack ack)
    {
        if (_phase != GamePhase.Loading)
        {
            ack.Success = false;
            ack.Error = "Hra není ve fázi načítání";
            return;
        }

        _playersWithMapData.Add(player.ClientUuid);
        _logger.LogDebug("Player {Player} confirmed map data receipt ({Count}/{Total})",
            player.DisplayName, _playersWithMapData.Count, _players.Count);

        // Broadcast progress to all players
        var evt = CreateEvent("PlayerMapDataReceived", player.ClientUuid, new PlayerMapDataReceivedPayload
        {
            ClientUuid = player.ClientUuid,
            DisplayName = player.DisplayName,
            PlayersReady = _playersWithMapData.Count,
            TotalPlayers = _players.Count
        });
        PersistAndBroadcast(evt);

        // Check if all players have confirmed
        if (_playersWithMapData.Count >= _players.Count)
        {
            _logger.LogInformation("All players confirmed map data receipt, starting game in lobby {LobbyId}", _lobbyId);
            StartGameAfterMapDataLoaded();
        }
    }

    /// <summary>
    /// Reached from the last confirmation, or from a departure that leaves every remaining player
    /// confirmed. It assigns roles over all current players, hands tasks to crew only, announces
    /// the start to everyone, then sends each player its role privately.
    /// </summary>
    private void StartGameAfterMapDataLoaded()
    {
        _phase = GamePhase.Playing;

        // Přiřadit role - pouze v rámci připojených hráčů
        var activePlayers = _players.Values.ToList();
        _gameLogic.AssignRoles(activePlayers, Settings.ImpostorCount);

        // Generovat tasky - každý hráč dostane task_count tasků s unikátním pořadím
        _tasks.Clear();
        // Offset example: TaskCount 3 with crew A then B gives offsets 0 and 3 and ends at 6, so
        // each GenerateTasks call gets a different offset.
        var globalTaskOffset = 0;
        
        foreach (var player in _players.Values)
        {
            // Impostors get no tasks, which keeps _tasks and the progress totals crew-only.
            if (player.Role == PlayerRole.Crew)
            {
                // Každý hráč dostane TaskCount tasků, všechny různé, posunuté o offset
                var playerTasks = _gameLogic.GenerateTasks(Settings.TaskCount, Settings.PlayAreaCenter, Settings.PlayAreaRadius, Settings.MapData, globalTaskOffset);
                player.Tasks = playerTasks;
                _tasks.AddRange(playerTasks);
                globalTaskOffset += Settings.TaskCount;
            }
        }

        // Owner byl už identifikován jako player z Players, takže get jeho UUID
        var ownerPlayer = _players.Values.FirstOrDefault(p => p.IsOwner);
        // Falls back to the literal "server" as the actor when no player is flagged owner.
        var ownerUuid = ownerPlayer?.ClientUuid ?? "server";

        // Event: Game started (but players already had map data loaded)
        var startEvt = CreateEvent("GameStarted", ownerUuid, new GameStartedPayload
        {
            ImpostorCount = Settings.ImpostorCount,
            TaskCount = Settings.TaskCount
        });
        PersistAndBroadcast(startEvt);

        // Odeslat roli každému hráči
        foreach (var player in _players.Values)
        {
            var roleEvt = CreateEvent("RoleAssigned", player.ClientUuid, new RoleAssignedPayload
            {
                ClientUuid = player.ClientUuid,
                Role = player.Role,
                Tasks = player.Role == PlayerRole.Crew ? player.Tasks : null
            });
            // Persisted like any other event but sent only to its own player, so roles are never
            // broadcast; the task list is included only for crew.
            PersistEvent(roleEvt);
            SendTo(player.ClientUuid, roleEvt);
        }

        _logger.LogInformation("Game started in lobby {LobbyId}", _lobbyId);
    }

    /// <summary>
    /// Checks, in order, that the game is running, that no meeting is open, the anti-cheat gate for
    /// "Kill", and that the target exists. TryKill then decides and returns the body. On success,
    /// stats, the PlayerKilled broadcast and a win check follow.
    /// </summary>
    private void ProcessKillAttempt(Player killer, KillAttempt message, ref Ack ack)
    {
        if (_phase != GamePhase.Playing)
        {
            ack.Success = false;
            ack.Error = "Hra neprobíhá";
            return;
        }

        if (_currentMeeting != null)
        {
            ack.Success = false;
            ack.Error = "Probíhá meeting";
            return;
        }

        if (!_antiCheat.CanPerformAction(killer, "Kill"))
        {
            ack.Success = false;
            ack.Error = "Akce blokována";
            return;
        }

        if (!_players.TryGetValue(message.TargetClientUuid, out var victim))
        {
            ack.Success = false;
            ack.Error = "Oběť neexistuje";
            return;
        }

        // TryKill receives the full player map and body list. The body it returns is treated as
        // non-null whenever success is true.
        var (success, error, body) = _gameLogic.TryKill(killer, victim, _players, _bodies);

        if (!success)
        {
            ack.Success = false;
            ack.Error = error;
            return;
        }

        _statsDb.IncrementKills(killer.ClientUuid);
        _statsDb.IncrementDeaths(victim.ClientUuid);

        var evt = CreateEvent("PlayerKilled", killer.ClientUuid, new PlayerKilledPayload
        {
            VictimId = victim.ClientUuid,
            KillerId = killer.ClientUuid,
            BodyId = body!.BodyId,
            Location = body.Location
        });
        PersistAndBroadcast(evt);

        CheckWinConditions();
    }

    /// <summary>
    /// Refused outside Playing, during a meeting, and while a comms blackout or meltdown is active,
    /// so those sabotages must end before a body can be reported.
    /// </summary>
    private void ProcessReportBody(Player reporter, ReportBody message, ref Ack ack)
    {
        if (_phase != GamePhase.Playing)
        {
            ack.Success = false;
            ack.Error = "Hra neprobíhá";
            return;
        }

        if (_currentMeeting != null)
        {
            ack.Success = false;
            ack.Error = "Probíhá meeting";
            return;
        }

        if (IsCommsBlocked())
        {
            ack.Success = false;
            ack.Error = "Komunikace je rušena - nelze reportovat";
            return;
        }

        if (IsMeltdownActive())
        {
            ack.Success = false;
            ack.Error = "KRITICKÁ HAVARIE! Nelze reportovat - nejprve opravte reaktor!";
            return;
        }

        var (success, error, body) = _gameLogic.TryReportBody(reporter, message.BodyId, _bodies);

        if (!success)
        {
            ack.Success = false;
            ack.Error = error;
            return;
        }

        _statsDb.IncrementBodiesReported(reporter.ClientUuid);

        var evt = CreateEvent("BodyReported", reporter.ClientUuid, new BodyReportedPayload
        {
            ReporterId = reporter.ClientUuid,
            BodyId = body!.BodyId,
            VictimId = body.VictimId
        });
        PersistAndBroadcast(evt);

        // Pokud je probíhající sabotáž a někdo reportuje (= našel problém), sabotáž se opraví
        if (_currentSabotage != null && _currentSabotage.State == SabotageState.Active)
        {
            // Any other still-active sabotage is marked Repaired and dropped without a
            // SabotageRepaired event. Its timer later finds a different or null sabotage and does
            // nothing.
            _currentSabotage.State = SabotageState.Repaired;
            _currentSabotage = null;
        }

        // Spustit meeting
        StartMeeting(MeetingType.BodyReport, reporter.ClientUuid, body.Location, body.BodyId);
    }

    /// <summary>
    /// Uses the same gates as a report, plus the caller must be within EmergencyMeetingCallRadiusM
    /// of EmergencyMeetingLocation. For example, radius 50 and distance 73.4 is refused with "73m".
    /// The per-player limit and cooldown are left to TryCallEmergencyMeeting.
    /// </summary>
    private void ProcessEmergencyMeeting(Player caller, CallEmergencyMeeting message, ref Ack ack)
    {
        if (_phase != GamePhase.Playing)
        {
            ack.Success = false;
            ack.Error = "Hra neprobíhá";
            return;
        }

        if (_currentMeeting != null)
        {
            ack.Success = false;
            ack.Error = "Probíhá meeting";
            return;
        }

        if (IsCommsBlocked())
        {
            ack.Success = false;
            ack.Error = "Komunikace je rušena - nelze svolat meeting";
            return;
        }

        if (IsMeltdownActive())
        {
            ack.Success = false;
            ack.Error = "KRITICKÁ HAVARIE! Nelze svolat meeting - nejprve opravte reaktor!";
            return;
        }

        // Kontrola, zda je hráč u emergency buttonu (Emergency Meeting Location = střed mapy)
        var distanceToCallPoint = caller.Position.DistanceTo(Settings.EmergencyMeetingLocation);
        if (distanceToCallPoint > _config.EmergencyMeetingCallRadiusM)
        {
            ack.Success = false;
            ack.Error = $"Musíš být u emergency buttonu (střed mapy) - vzdálenost: {distanceToCallPoint:F0}m";
            return;
        }

        var (success, error) = _gameLogic.TryCallEmergencyMeeting(caller, Settings.MaxEmergencyMeetingsPerPlayer, Settings.EmergencyMeetingCooldownMs);

        if (!success)
        {
            ack.Success = false;
            ack.Error = error;
            return;
        }

        // Counted only after GameLogic has accepted the call.
        _statsDb.IncrementEmergencyMeetings(caller.ClientUuid);

        var evt = CreateEvent("EmergencyMeetingCalled", caller.ClientUuid, new EmergencyMeetingCalledPayload
        {
            CallerId = caller.ClientUuid
        });
        PersistAndBroadcast(evt);

        // Pokud je probíhající sabotáž a někdo svolá emergency meeting (= našel problém), sabotáž se opraví
        if (_currentSabotage != null && _currentSabotage.State == SabotageState.Active)
        {
            _currentSabotage.State = SabotageState.Repaired;
            _currentSabotage = null;
        }

        // Emergency Meeting vždy z bodu Emergency Meeting Location (střed mapy)
        StartMeeting(MeetingType.Emergency, caller.ClientUuid, Settings.EmergencyMeetingLocation, null);
    }

    /// <summary>
    /// Switches to Meeting, gets the meeting and its deadlines from GameLogic, announces it and
    /// checks arrivals at once. It then starts two timers that post actions back to the loop: an
    /// arrival check about every second until the arrival deadline, and a close at VotingEndTime.
    /// </summary>
    private void StartMeeting(MeetingType type, string callerId, Position location, string? bodyId)
    {
        _phase = GamePhase.Meeting;

        _currentMeeting = _gameLogic.StartMeeting(
            type,
            callerId,
            location,
            bodyId,
            _config.ArrivalBaseMs,
            _config.VotingPhaseMs,
            _config.DiscussionPhaseMs);

        // Event: Meeting začal
        var evt = CreateEvent("MeetingStarted", callerId, new MeetingStartedPayload
        {
            MeetingId = _currentMeeting.MeetingId,
            Type = type,
            MeetingLocation = location,
            ArrivalDeadline = _currentMeeting.ArrivalDeadline,
            DiscussionEndTime = _currentMeeting.DiscussionEndTime,
            VotingEndTime = _currentMeeting.VotingEndTime
        });
        PersistAndBroadcast(evt);

        // Kontrola, zda všichni hráči jsou již u meetingu (hráči mohou být přímo u místa svolání)
        CheckAllPlayersArrival();

        // Naplánovat kontroly
        var meetingId = _currentMeeting.MeetingId;

        // Kontrola dorazení každou sekundu
        _ = Task.Run(async () =>
        {
            // Reads _currentMeeting from the timer's thread. The loop stops once the meeting is
            // replaced, closed, or past its arrival deadline, and any action it posts for an old
            // meeting is dropped by MeetingId.
            while (_currentMeeting != null && _currentMeeting.MeetingId == meetingId &&
                   DateTime.UtcNow < _currentMeeting.ArrivalDeadline)
            {
                // The delay comes first, so the first posted check arrives about one second after
                // the start; StartMeeting already did the immediate check.
                await Task.Delay(1000);
                await EnqueueAsync(new CheckMeetingArrivalAction { MeetingId = meetingId });
            }
        });

        // Uzavření hlasování
        _ = Task.Run(async () =>
        {
            // Waits for the time remaining until VotingEndTime. The resulting CloseMeetingAction
            // is ignored if this meeting is no longer current.
            await Task.Delay(_currentMeeting.VotingEndTime - DateTime.UtcNow);
            await EnqueueAsync(new CloseMeetingAction { MeetingId = _currentMeeting.MeetingId });
        });
    }

    /// <summary>
    /// Checks alive players not yet in ArrivedPlayers and broadcasts PlayerArrivedAtMeeting for
    /// each one that CheckPlayerArrival accepts. It runs at meeting start and on the one-second
    /// timer, which catches players who have stopped sending position updates.
    /// </summary>
    private void CheckAllPlayersArrival()
    {
        if (_currentMeeting == null)
            return;

        // Kontrola všech živých hráčů
        foreach (var player in _players.Values.Where(p => p.State == PlayerState.Alive))
        {
            if (!_currentMeeting.ArrivedPlayers.Contains(player.ClientUuid))
            {
                if (_gameLogic.CheckPlayerArrival(player, _currentMeeting))
                {
                    // Event: Hráč dorazil na meeting
                    var evt = CreateEvent("PlayerArrivedAtMeeting", player.ClientUuid, new PlayerArrivedAtMeetingPayload
                    {
                        ClientUuid = player.ClientUuid,
                        MeetingId = _currentMeeting.MeetingId
                    });
                    PersistAndBroadcast(evt);
                }
            }
        }
    }

    /// <summary>
    /// Needs an open meeting. Whether the voter and target are valid is left to TryCastVote, and
    /// each accepted vote is broadcast with both ids.
    /// </summary>
    private void ProcessCastVote(Player voter, CastVote message, ref Ack ack)
    {
        if (_currentMeeting == null)
        {
            ack.Success = false;
            ack.Error = "Žádný aktivní meeting";
            return;
        }

        var (success, error) = _gameLogic.TryCastVote(voter, message.TargetClientUuid, _currentMeeting, _players);

        if (!success)
        {
            ack.Success = false;
            ack.Error = error;
            return;
        }

        var evt = CreateEvent("PlayerVoted", voter.ClientUuid, new PlayerVotedPayload
        {
            VoterId = voter.ClientUuid,
            TargetId = message.TargetClientUuid
        });
        PersistAndBroadcast(evt);
    }

    /// <summary>
    /// Resolves the votes with the lobby TiePolicy and ejects the chosen player, if any. It then
    /// clears all bodies, returns to Playing and restarts impostor kill cooldowns before checking
    /// for a winner.
    /// </summary>
    private void CloseMeeting()
    {
        if (_currentMeeting == null)
            return;

        var (ejectedId, wasTie, voteCounts) = _gameLogic.ResolveVoting(_currentMeeting, _players, Settings.TiePolicy);

        // Event: Hlasování uzavřeno
        var closedEvt = CreateEvent("VotingClosed", null, new VotingClosedPayload
        {
            VoteCounts = voteCounts,
            EjectedPlayerId = ejectedId,
            WasTie = wasTie
        });
        // VotingClosed and PlayerEjected carry a null actor because no single player caused them.
        PersistAndBroadcast(closedEvt);

        // Block ejected player(s) from selecting any tasks
        if (ejectedId != null && _players.TryGetValue(ejectedId, out var ejectedPlayer))
        {
            _gameLogic.EjectPlayer(ejectedPlayer);
            _statsDb.IncrementTimesVotedOut(ejectedId);

            // Úspěšná hlasování impostorů
            if (ejectedPlayer.Role == PlayerRole.Impostor)
            {
                // Credits successful votes only when the ejected player was an impostor. With
                // votes A→X, B→X, C→Y and impostor X ejected, A and B are credited.
                foreach (var (voter, target) in _currentMeeting.Votes)
                {
                    if (target == ejectedId)
                    {
                        _statsDb.IncrementSuccessfulVotes(voter);
                    }
                }
            }

            var ejectEvt = CreateEvent("PlayerEjected", null, new PlayerEjectedPayload
            {
                ClientUuid = ejectedId,
                Role = ejectedPlayer.Role
            });
            PersistAndBroadcast(ejectEvt);
        }

        // Pohřeb těl
        _bodies.Clear();

        // Vrátit do playing
        _currentMeeting = null;
        _phase = GamePhase.Playing;

        // Obnovit kill cooldown pro impostory
        foreach (var p in _players.Values.Where(p => p.State == PlayerState.Alive))
        {
            if (p.Role == PlayerRole.Impostor)
            {
                // Restarts each alive impostor's cooldown from the moment the meeting closes. With
                // KillCooldownMs 30000, GetPlayers then reports KillCooldownEnd 30 s after the
                // close.
                p.LastKillTime = DateTime.UtcNow;
            }
        }

        // Kontrola vítězství
        CheckWinConditions();
    }

    /// <summary>
    /// Blocked outside Playing, during a meeting, and by the anti-cheat gate; TryCompleteTask
    /// decides whether the task counts. Progress is summed over crew only: three crew with four
    /// tasks each give 12 in total, and after five completions the broadcast shows 5/12.
    /// </summary>
    private void ProcessTaskComplete(Player player, TaskComplete message, ref Ack ack)
    {
        if (_phase != GamePhase.Playing || _currentMeeting != null)
        {
            ack.Success = false;
            ack.Error = "Nelze provádět tasky";
            return;
        }

        if (!_antiCheat.CanPerformAction(player, "TaskComplete"))
        {
            ack.Success = false;
            ack.Error = "Akce blokována";
            return;
        }

        var (success, error) = _gameLogic.TryCompleteTask(player, message.TaskId);

        if (!success)
        {
            ack.Success = false;
            ack.Error = error;
            return;
        }

        _statsDb.IncrementTasksCompleted(player.ClientUuid);

        // Počítat tasky jen od crew (impostor nemá tasky)
        var crewPlayers = _players.Values.Where(p => p.Role == PlayerRole.Crew).ToList();
        var totalTasksAssigned = crewPlayers.Sum(p => p.Tasks.Count);
        var totalTasksCompleted = crewPlayers.Sum(p => p.CompletedTaskIds.Count);

        var evt = CreateEvent("TaskCompleted", player.ClientUuid, new TaskCompletedPayload
        {
            ClientUuid = player.ClientUuid,
            TaskId = message.TaskId,
            TotalCompleted = totalTasksCompleted,
            TotalTasks = totalTasksAssigned
        });
        PersistAndBroadcast(evt);

        _logger.LogInformation("Task {TaskId} completed by {Player}. Progress: {Completed}/{Total}",
            message.TaskId, player.DisplayName, totalTasksCompleted, totalTasksAssigned);

        // Checked after every accepted task, so a crew win by tasks ends the game immediately.
        CheckWinConditions();
    }

    /// <summary>
    /// Only the owner may kick, and not themselves. The removal is queued, so the ack reports
    /// success before the player is gone, and an unknown target is ignored on the loop.
    /// </summary>
    private void ProcessKickPlayer(Player kicker, KickPlayer message, ref Ack ack)
    {
        if (!kicker.IsOwner)
        {
            ack.Success = false;
            ack.Error = "Pouze owner může kicknout";
            return;
        }

        if (message.TargetClientUuid == kicker.ClientUuid)
        {
            ack.Success = false;
            ack.Error = "Nemůžeš kicknout sám sebe";
            return;
        }

        _ = RemovePlayerAsync(message.TargetClientUuid, "Kicked by owner");
    }

    private void CheckWinConditions()
    {
        var (gameEnded, winningFaction, reason) = _gameLogic.CheckWinConditions(_players, _tasks);

        if (gameEnded)
        {
            // GameLogic supplies the faction and reason when the game has ended; EndGame takes
            // both as non-null.
            EndGame(winningFaction!, reason!);
        }
    }

    /// <summary>
    /// Sets Ended, picks winners by matching the faction string "Crew" or "Impostor" against roles
    /// (any other string gives no winners), broadcasts GameEnded and records stats. Playtime runs
    /// from ConnectedAt, so a reconnect restarts it: a player who reconnected 10 minutes before the
    /// end counts 600 seconds.
    /// </summary>
    private void EndGame(string winningFaction, string reason)
    {
        _phase = GamePhase.Ended;

        var winnerIds = _players.Values
            .Where(p => (winningFaction == "Crew" && p.Role == PlayerRole.Crew) ||
                       (winningFaction == "Impostor" && p.Role == PlayerRole.Impostor))
            .Select(p => p.ClientUuid)
            .ToList();

        var evt = CreateEvent("GameEnded", null, new GameEndedPayload
        {
            WinningFaction = winningFaction,
            Reason = reason,
            Winners = winnerIds
        });
        PersistAndBroadcast(evt);

        // Uložit statistiky
        var gameEndStats = new GameEndStats
        {
            CrewWon = winningFaction == "Crew",
            Players = _players.Values.Select(p => new PlayerGameStats
            {
                ClientUuid = p.ClientUuid,
                WasCrew = p.Role == PlayerRole.Crew,
                WasImpostor = p.Role == PlayerRole.Impostor,
                PlaytimeSeconds = (int)(DateTime.UtcNow - p.ConnectedAt).TotalSeconds
            }).ToList()
        };
        _statsDb.RecordGameEnd(gameEndStats);

        _logger.LogInformation("Hra ukončena: {Winner} vyhráli - {Reason}", winningFaction, reason);
    }

    /// <summary>
    /// Owner only, and only after Ended. Clears bodies, tasks, the meeting, the sabotage and map
    /// confirmations, and resets each player to an alive Crew member at the center with no tasks.
    /// Players, the owner and connections stay as they are.
    /// </summary>
    private void ProcessReturnToLobby(Player player, ref Ack ack)
    {
        if (!player.IsOwner)
        {
            ack.Success = false;
            ack.Error = "Pouze owner může restartovat hru";
            return;
        }

        if (_phase != GamePhase.Ended)
        {
            ack.Success = false;
            ack.Error = "Hra ještě neskončila";
            return;
        }

        _phase = GamePhase.Lobby;

        // Reset game state
        _bodies.Clear();
        _tasks.Clear();
        _currentMeeting = null;
        _currentSabotage = null;
        _playersWithMapData.Clear();

        // Reset all player states
        foreach (var p in _players.Values)
        {
            p.Role = PlayerRole.Crew;
            p.Position = Settings.PlayAreaCenter;
            p.State = PlayerState.Alive;
            p.Tasks.Clear();
            p.CompletedTaskIds.Clear();
            p.CurrentTaskId = null;
        }

        var returnEvt = CreateEvent("ReturnedToLobby", player.ClientUuid, new ReturnedToLobbyPayload
        {
            Message = "Hra byla restartována"
        });
        PersistAndBroadcast(returnEvt);

        _logger.LogInformation("Lobby {LobbyId} vráceno do lobby fáze hráčem {Player}", _lobbyId, player.DisplayName);
    }

    #endregion

    #region Event Persistence

    /// <summary>
    /// Interlocked keeps the numbers unique and increasing even for BroadcastSystemMessage, which
    /// runs off the loop.
    /// </summary>
    private GameEvent CreateEvent(string eventType, string? actor, object payload)
    {
        return new GameEvent
        {
            EventId = Interlocked.Increment(ref _eventId),
            ServerSeq = Interlocked.Increment(ref _serverSeq),
            Timestamp = DateTime.UtcNow,
            EventType = eventType,
            Actor = actor,
            Payload = payload
        };
    }

    private void PersistEvent(GameEvent evt)
    {
        // Each WAL append counts toward the snapshot threshold, including the private RoleAssigned
        // events.
        _persistence.AppendToWal(_lobbyId, evt);
        _snapshotEventCounter++;
    }

    private void PersistAndBroadcast(GameEvent evt)
    {
        // Logged before sending: if the append throws, nothing is broadcast.
        PersistEvent(evt);
        BroadcastEvent(evt);
    }

    private void BroadcastEvent(GameEvent evt)
    {
        // A fresh GameEvent with the same field values; the payload reference is reused.
        var broadcast = new GameEvent
        {
            EventId = evt.EventId,
            ServerSeq = evt.ServerSeq,
            Timestamp = evt.Timestamp,
            EventType = evt.EventType,
            Actor = evt.Actor,
            Payload = evt.Payload
        };

        // Each send is waited on in turn, so one slow client delays the others and the actor loop.
        // A failure is logged and the remaining clients still get the event. ConcurrentDictionary
        // allows this enumeration while connections register or leave.
        foreach (var (clientUuid, connection) in _connections)
        {
            try
            {
                connection.SendAsync(broadcast).Wait();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Chyba při broadcastu do {ClientUuid}", clientUuid);
            }
        }
    }

    private void SendTo(string clientUuid, Message message)
    {
        // Players with no registered connection are skipped without an error; any event already
        // sit in the WAL.
        if (!_connections.TryGetValue(clientUuid, out var connection))
            return;

        try
        {
            connection.SendAsync(message).Wait();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chyba při odesílání do {ClientUuid}", clientUuid);
        }
    }
    
    /// <summary>
    /// Periodicky posílá pozice všech hráčů (volá se ze ServerLoop)
    /// </summary>
    public void BroadcastPositions()
    {
        // Only broadcast during Playing or Meeting phases
        if (_phase != GamePhase.Playing && _phase != GamePhase.Meeting)
            return;

        // Během výpadku komunikace se pozice neposílají
        if (IsCommsBlocked())
            return;

        // Called from the server loop's thread rather than the actor's, so _players is copied
        // under the same lock that add and remove use, and positions are sent from the copy.
        // Nothing is sent outside Playing and Meeting, or during a comms blackout.
        List<PlayerPositionInfo> playerPositions;
        lock (_players)
            playerPositions = _players.Values.Select(p => new PlayerPositionInfo
            {
                ClientUuid = p.ClientUuid,
                Position = p.Position,
                State = p.State
            }).ToList();

        var broadcast = new PositionBroadcast
        {
            Players = playerPositions
        };

        // Broadcast to ALL connected players
        foreach (var connection in _connections.Values)
        {
            try
            {
                // Send errors are swallowed here, unlike BroadcastEvent, which logs them.
                connection.SendAsync(broadcast).Wait();
            }
            catch
            {
                // Ignore broadcast errors
            }
        }
    }

    #endregion

    #region Sabotage Management

    /// <summary>
    /// Checks the impostor role, the Playing phase, the cooldown and that no sabotage is active, in
    /// that order. Cooldown example: SabotageCooldownMs 60000 with 20000 ms since the last start
    /// gives "Sabotáž na cooldownu (40000ms)". The id is the first eight hex characters of a new
    /// GUID.
    /// </summary>
    private void ProcessStartSabotage(Player player, StartSabotage message, ref Ack ack)
    {
        if (player.Role != PlayerRole.Impostor)
        {
            ack.Success = false;
            ack.Error = "Pouze impostor může sabotovat";
            return;
        }

        if (_phase != GamePhase.Playing)
        {
            ack.Success = false;
            ack.Error = "Nelze sabotovat během meetingu";
            return;
        }

        // Kontrola cooldown na sabotáže
        if (_lastSabotageTime.HasValue && 
            (DateTime.UtcNow - _lastSabotageTime.Value).TotalMilliseconds < _config.SabotageCooldownMs)
        {
            var remainingMs = _config.SabotageCooldownMs - (DateTime.UtcNow - _lastSabotageTime.Value).TotalMilliseconds;
            ack.Success = false;
            ack.Error = $"Sabotáž na cooldownu ({remainingMs:F0}ms)";
            return;
        }

        // Kontrola, zda už neprobíhá sabotáž
        if (_currentSabotage != null && _currentSabotage.State == SabotageState.Active)
        {
            ack.Success = false;
            ack.Error = "Již probíhá jiná sabotáž";
            return;
        }

        // Vytvořit novou sabotáž
        _currentSabotage = new Sabotage
        {
            SabotageId = Guid.NewGuid().ToString("N")[..8],
            Type = message.SabotageType,
            InitiatorId = player.ClientUuid,
            StartTime = DateTime.UtcNow
        };

        // Nastavit stanice podle typu sabotáže
        switch (message.SabotageType)
        {
            // Types with no case here get no stations and no deadline, so they take the
            // expiry-timer path below.
            case SabotageType.CommsBlackout:
                SetupCommsBlackout(_currentSabotage);
                break;
            case SabotageType.CriticalMeltdown:
                SetupCriticalMeltdown(_currentSabotage);
                break;
        }

        // The cooldown counts from the start of the sabotage, not from its repair.
        _lastSabotageTime = DateTime.UtcNow;

        // Event
        var evt = CreateEvent("SabotageStarted", player.ClientUuid, new SabotageStartedPayload
        {
            SabotageId = _currentSabotage.SabotageId,
            Type = _currentSabotage.Type,
            InitiatorId = _currentSabotage.InitiatorId,
            Deadline = _currentSabotage.Deadline,
            RepairStations = _currentSabotage.RepairStations.Select(s => new RepairStationInfo
            {
                StationId = s.StationId,
                Name = s.Name,
                Location = s.Location,
                RepairDurationMs = s.RepairDurationMs
            }).ToList(),
            RequiredSimultaneousRepairs = _currentSabotage.RequiredSimultaneousRepairs
        });
        PersistAndBroadcast(evt);

        // Naplánovat timeout task
        var sabotage = _currentSabotage;
        // A sabotage with a Deadline (meltdown) ends the game when it passes; one without a
        // Deadline expires after CommsBlackoutDurationMs. The sabotage is captured in a local, and
        // the posted action carries its id, so a timer that outlives its sabotage finds no match
        // and is ignored.
        _ = Task.Run(async () =>
        {
            if (sabotage.Deadline.HasValue)
            {
                await Task.Delay(sabotage.Deadline.Value - DateTime.UtcNow);
                await EnqueueAsync(new SabotageMeltdownAction { SabotageId = sabotage.SabotageId });
            }
            else
            {
                // CommsBlackout - automatické opravení po timeoutu
                await Task.Delay(_config.CommsBlackoutDurationMs);
                await EnqueueAsync(new SabotageExpireAction { SabotageId = sabotage.SabotageId });
            }
        });

        _logger.LogInformation("Sabotáž spuštěna: {Type} by {Player}", message.SabotageType, player.DisplayName);
    }

    /// <summary>
    /// One station at the first generated position, needing one player to hold it for
    /// RepairStationHoldMs.
    /// </summary>
    private void SetupCommsBlackout(Sabotage sabotage)
    {
        sabotage.RequiredSimultaneousRepairs = 1;

        // Jedna stanice - Komunikační věž
        var positions = _gameLogic.GenerateRepairStationPositions(1, Settings.PlayAreaCenter, Settings.PlayAreaRadius, Settings.MapData);
        
        var station = new RepairStation
        {
            StationId = "comms_station",
            Name = "Komunikační věž",
            Location = positions.FirstOrDefault(),
            RepairDurationMs = _config.RepairStationHoldMs
        };
        
        sabotage.RepairStations.Add(station);
    }

    /// <summary>
    /// Sets the meltdown deadline and two stations that need overlapping repairs. If fewer than two
    /// positions come back, each missing station is placed at the play-area center.
    /// </summary>
    private void SetupCriticalMeltdown(Sabotage sabotage)
    {
        sabotage.Deadline = DateTime.UtcNow.AddMilliseconds(_config.CriticalMeltdownDeadlineMs);
        sabotage.RequiredSimultaneousRepairs = 2;

        // Dvě stanice
        var positions = _gameLogic.GenerateRepairStationPositions(2, Settings.PlayAreaCenter, Settings.PlayAreaRadius, Settings.MapData);

        var station1 = new RepairStation
        {
            StationId = "reactor_alpha",
            Name = "Reaktor Alpha",
            Location = positions.Count > 0 ? positions[0] : Settings.PlayAreaCenter,
            RepairDurationMs = _config.RepairStationHoldMs
        };

        var station2 = new RepairStation
        {
            StationId = "reactor_beta",
            Name = "Reaktor Beta",
            Location = positions.Count > 1 ? positions[1] : Settings.PlayAreaCenter,
            RepairDurationMs = _config.RepairStationHoldMs
        };

        sabotage.RepairStations.Add(station1);
        sabotage.RepairStations.Add(station2);
    }

    /// <summary>
    /// Prefers a reachable position taken from the Overpass data. Otherwise it draws a random angle
    /// and distance within 60% of the radius and converts the metres to degrees.
    /// </summary>
    private Position GenerateRandomLocation()
    {
        // Pokud máme mapová data, použij Overpass pro reálnou cestu
        if (Settings.MapData != null && _overpassService != null)
        {
            var randomPos = _overpassService.GetRandomReachablePosition(Settings.MapData, new Random());
            if (randomPos != null)
            {
                return randomPos.Value;
            }
        }

        // Fallback: generuj v kruhu od středu
        var center = Settings.PlayAreaCenter;
        // The distance is uniform along the radius, so points cluster toward the center rather
        // than spreading evenly over the area.
        var radius = Settings.PlayAreaRadius * 0.6; // V rámci 60% radiusu

        var random = new Random();
        var angle = random.NextDouble() * 2 * Math.PI;
        var distance = random.NextDouble() * radius;

        // About 111000 m per degree of latitude; degrees of longitude shrink by cos(latitude). At
        // latitude 50°, cos ≈ 0.643, so 1000 m east is 1000 / (111000 × 0.643) ≈ 0.0140°, and 1000
        // m north is ≈ 0.0090°.
        var latOffset = (distance * Math.Cos(angle)) / 111000.0;
        var lonOffset = (distance * Math.Sin(angle)) / (111000.0 * Math.Cos(center.Lat * Math.PI / 180.0));

        return new Position(center.Lat + latOffset, center.Lon + lonOffset);
    }

    /// <summary>
    /// Requires an active sabotage, a living player, a known station and a distance within
    /// RepairStationDistanceM. Activating a station that someone else holds replaces
    /// RepairingPlayerId and RepairStartTime, and the earlier holder's pending completion then
    /// fails the holder check in ProcessRepairComplete.
    /// </summary>
    private void ProcessActivateRepairStation(Player player, ActivateRepairStation message, ref Ack ack)
    {
        if (_currentSabotage == null || _currentSabotage.State != SabotageState.Active)
        {
            ack.Success = false;
            ack.Error = "Žádná aktivní sabotáž";
            return;
        }

        if (player.State != PlayerState.Alive)
        {
            ack.Success = false;
            ack.Error = "Mrtví hráči nemohou opravovat";
            return;
        }

        var station = _currentSabotage.RepairStations.FirstOrDefault(s => s.StationId == message.StationId);
        if (station == null)
        {
            ack.Success = false;
            ack.Error = "Neznámá stanice";
            return;
        }

        // Kontrola vzdálenosti
        var distance = player.Position.DistanceTo(station.Location);
        if (distance > _config.RepairStationDistanceM)
        {
            ack.Success = false;
            ack.Error = $"Příliš daleko od stanice ({distance:F1}m)";
            return;
        }

        // Aktivovat opravu
        station.IsBeingRepaired = true;
        station.RepairingPlayerId = player.ClientUuid;
        station.RepairStartTime = DateTime.UtcNow;

        var startedEvt = CreateEvent("RepairStarted", player.ClientUuid, new RepairStartedPayload
        {
            SabotageId = _currentSabotage.SabotageId,
            StationId = station.StationId,
            PlayerId = player.ClientUuid
        });
        PersistAndBroadcast(startedEvt);

        _logger.LogInformation("Oprava zahájena: {Station} by {Player}", station.Name, player.DisplayName);

        // Dokončení opravy po uplynutí doby držení u stanice
        var sabotageId = _currentSabotage.SabotageId;
        var stationId = station.StationId;
        var repairingPlayerId = player.ClientUuid;
        // Copied into locals so the timer does not read actor fields after the delay.
        var holdMs = station.RepairDurationMs;
        _ = Task.Run(async () =>
        {
            await Task.Delay(holdMs);
            // Completion runs on the loop, which rechecks the sabotage, the holder and the
            // distance before counting the repair.
            await EnqueueAsync(new RepairCompleteAction
            {
                SabotageId = sabotageId,
                StationId = stationId,
                PlayerId = repairingPlayerId
            });
        });
    }

    /// <summary>
    /// Only the current holder can stop a repair. Clearing RepairingPlayerId makes the pending
    /// completion fail its holder check.
    /// </summary>
    private void ProcessDeactivateRepairStation(Player player, DeactivateRepairStation message, ref Ack ack)
    {
        if (_currentSabotage == null)
        {
            ack.Success = false;
            ack.Error = "Žádná aktivní sabotáž";
            return;
        }

        var station = _currentSabotage.RepairStations.FirstOrDefault(s => s.StationId == message.StationId);
        if (station == null)
        {
            ack.Success = false;
            ack.Error = "Neznámá stanice";
            return;
        }

        if (station.RepairingPlayerId != player.ClientUuid)
        {
            ack.Success = false;
            ack.Error = "Tuto stanici neopravujete";
            return;
        }

        station.IsBeingRepaired = false;
        station.RepairingPlayerId = null;
        station.RepairStartTime = null;

        // Event
        var evt = CreateEvent("RepairStopped", player.ClientUuid, new RepairStoppedPayload
        {
            SabotageId = _currentSabotage.SabotageId,
            StationId = station.StationId,
            PlayerId = player.ClientUuid
        });
        PersistAndBroadcast(evt);

        _logger.LogInformation("Oprava přerušena: {Station} by {Player}", station.Name, player.DisplayName);
    }

    /// <summary>
    /// Drops the completion if the sabotage changed or is no longer active, or if another player
    /// now holds the station. A holder still in the lobby who has moved beyond
    /// RepairStationDistanceM loses the hold, while a holder who has left skips the distance check.
    /// </summary>
    private void ProcessRepairComplete(RepairCompleteAction action)
    {
        if (_currentSabotage == null || _currentSabotage.SabotageId != action.SabotageId)
            return;

        if (_currentSabotage.State != SabotageState.Active)
            return;

        // Kontrola, zda stanice byla stále opravována stejným hráčem a hráč stále stojí u stanice
        var station = _currentSabotage.RepairStations.FirstOrDefault(s => s.StationId == action.StationId);
        if (station == null || station.RepairingPlayerId != action.PlayerId)
            return;

        // Ověř, že hráč stále stojí u stanice
        if (_players.TryGetValue(action.PlayerId, out var player))
        {
            var distance = player.Position.DistanceTo(station.Location);
            if (distance > _config.RepairStationDistanceM)
            {
                // Hráč se odvzdálil - oprava selhala
                station.IsBeingRepaired = false;
                station.RepairingPlayerId = null;
                station.RepairStartTime = null;
                return;
            }
        }

        // Stanice opravená
        station.IsRepaired = true;

        // ProgressMs is the time since RepairStartTime: normally the hold time plus any queue
        // delay.
        var progressEvt = CreateEvent("RepairProgress", action.PlayerId, new RepairProgressPayload
        {
            SabotageId = _currentSabotage.SabotageId,
            StationId = station.StationId,
            PlayerId = action.PlayerId,
            ProgressMs = (int)(DateTime.UtcNow - station.RepairStartTime!.Value).TotalMilliseconds,
            RequiredMs = station.RepairDurationMs
        });
        PersistAndBroadcast(progressEvt);

        // Comms blackout: one repaired station is enough.
        if (_currentSabotage.RequiredSimultaneousRepairs == 1)
        {
            // Jedna stanice stačí
            station.IsBeingRepaired = false;
            CompleteSabotageRepair(new List<string> { action.PlayerId });
        }
        else
        {
            // Potřeba obě stanice simultánně - zkontroluj, zda jsou obě opravené
            var repairedStations = _currentSabotage.RepairStations.Where(s => s.IsRepaired && s.RepairStartTime.HasValue).ToList();
            
            // Example: with a 5000 ms hold, alpha started at 10:00:00 and beta at 10:00:03 end at
            // :05 and :08, a 3000 ms gap. With SimultaneousRepairWindowMs 5000 the sabotage is
            // repaired; with 2000 it is not.
            if (repairedStations.Count >= _currentSabotage.RequiredSimultaneousRepairs)
            {
                // Zkontroluj, zda jsou opraveny v rámci simultánního okna
                var repairEndTimes = repairedStations.Select(s => s.RepairStartTime!.Value.AddMilliseconds(s.RepairDurationMs)).OrderBy(t => t).ToList();
                
                var timeSpan = (repairEndTimes.Last() - repairEndTimes.First()).TotalMilliseconds;
                
                if (timeSpan <= _config.SimultaneousRepairWindowMs)
                {
                    // Opravy jsou simultánní a jsou obě hotové!
                    var repairerIds = repairedStations
                        .Where(s => s.RepairingPlayerId != null)
                        .Select(s => s.RepairingPlayerId!)
                        .ToList();

                    // Reset stanic
                    foreach (var s in _currentSabotage.RepairStations)
                    {
                        s.IsBeingRepaired = false;
                    }

                    // CompleteSabotageRepair sets _currentSabotage to null, so the
                    // CheckSabotageRepairComplete call that follows returns at once after a
                    // success.
                    CompleteSabotageRepair(repairerIds);
                }
            }

            // Nesimultánní opravy - reset starších
            CheckSabotageRepairComplete(action.PlayerId, action.StationId);
        }
    }

    /// <summary>
    /// A second pass over repaired stations, this time by start time. With one of two stations
    /// repaired nothing happens, and it waits for its partner. With both repaired but their starts
    /// further apart than the window, every station except the one just finished loses its repair,
    /// so the newest stays and the other must be redone.
    /// </summary>
    private void CheckSabotageRepairComplete(string playerId, string stationId)
    {
        if (_currentSabotage == null)
            return;

        // Kontrola, zda je sabotáž kompletně opravena
        if (_currentSabotage.RequiredSimultaneousRepairs == 1)
        {
            CompleteSabotageRepair(new List<string> { playerId });
        }
        else
        {
            // Potřeba obou - už se čeká ve stavu
            var repairedStations = _currentSabotage.RepairStations.Where(s => s.IsRepaired).ToList();
            
            if (repairedStations.Count >= _currentSabotage.RequiredSimultaneousRepairs)
            {
                // Zkontroluj, že opravy jsou simultánní
                var repairStartTimes = repairedStations
                    .Where(s => s.RepairStartTime.HasValue)
                    .Select(s => s.RepairStartTime!.Value)
                    .OrderBy(t => t)
                    .ToList();
                
                if (repairStartTimes.Count >= 2)
                {
                    var timeDiff = (repairStartTimes.Last() - repairStartTimes.First()).TotalMilliseconds;
                    if (timeDiff <= _config.SimultaneousRepairWindowMs)
                    {
                        var repairerIds = repairedStations
                            .Where(s => s.RepairingPlayerId != null)
                            .Select(s => s.RepairingPlayerId!)
                            .ToList();
                        CompleteSabotageRepair(repairerIds);
                    }
                    else
                    {
                        // Nebyly simultánní - reset jen starších
                        foreach (var s in _currentSabotage.RepairStations)
                        {
                            if (s.StationId != stationId)
                            {
                                s.IsRepaired = false;
                                s.RepairingPlayerId = null;
                                s.RepairStartTime = null;
                            }
                        }
                        _logger.LogInformation("Opravy nebyly simultánní - reset starších oprav");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the first repairer as the event actor and clears the sabotage, which lifts the blocks
    /// on reports, meetings and position broadcasts.
    /// </summary>
    private void CompleteSabotageRepair(List<string> repairerIds)
    {
        if (_currentSabotage == null)
            return;

        _currentSabotage.State = SabotageState.Repaired;
        _currentSabotage.RepairedAt = DateTime.UtcNow;

        var evt = CreateEvent("SabotageRepaired", repairerIds.First(), new SabotageRepairedPayload
        {
            SabotageId = _currentSabotage.SabotageId,
            Type = _currentSabotage.Type,
            RepairerIds = repairerIds
        });
        PersistAndBroadcast(evt);

        _logger.LogInformation("Sabotáž opravena: {Type} by {Players}", _currentSabotage.Type, string.Join(", ", repairerIds));

        _currentSabotage = null;
    }

    /// <summary>
    /// Posted by the deadline timer. It is ignored if that sabotage is gone or no longer active;
    /// otherwise the impostors win at once.
    /// </summary>
    private void ProcessSabotageMeltdown(SabotageMeltdownAction action)
    {
        if (_currentSabotage == null || _currentSabotage.SabotageId != action.SabotageId)
            return;

        if (_currentSabotage.State != SabotageState.Active)
            return;

        // Game over - impostor vyhrál sabotáží
        var evt = CreateEvent("SabotageMeltdown", _currentSabotage.InitiatorId, new SabotageMeltdownPayload
        {
            SabotageId = _currentSabotage.SabotageId
        });
        PersistAndBroadcast(evt);

        EndGame("Impostor", "Kritická sabotáž - meltdown");
    }

    /// <summary>
    /// Posted by the expiry timer. A matching active sabotage ends as repaired, with an empty
    /// repairer list, under the event type SabotageExpired.
    /// </summary>
    private void ProcessSabotageExpire(SabotageExpireAction action)
    {
        if (_currentSabotage == null || _currentSabotage.SabotageId != action.SabotageId)
            return;

        if (_currentSabotage.State != SabotageState.Active)
            return;

        // Sabotáž vypršela - automatické opravení
        _currentSabotage.State = SabotageState.Repaired;

        _currentSabotage = null;

        var evt = CreateEvent("SabotageExpired", "system", new SabotageRepairedPayload
        {
            SabotageId = action.SabotageId,
            Type = SabotageType.CommsBlackout,
            RepairerIds = new List<string>()
        });
        PersistAndBroadcast(evt);

        _logger.LogInformation("Sabotáž vypršela: CommsBlackout");
    }

    /// <summary>
    /// Public so the server loop can call it. It blocks reports, emergency meetings and position
    /// broadcasts.
    /// </summary>
    public bool IsCommsBlocked()
    {
        return _currentSabotage != null && 
               _currentSabotage.Type == SabotageType.CommsBlackout && 
               _currentSabotage.State == SabotageState.Active;
    }

    /// <summary>
    /// Blocks reports and emergency meetings until the reactor is fixed or the deadline fires.
    /// </summary>
    public bool IsMeltdownActive()
    {
        return _currentSabotage != null && 
               _currentSabotage.Type == SabotageType.CriticalMeltdown && 
               _currentSabotage.State == SabotageState.Active;
    }

    public Sabotage? GetCurrentSabotage() => _currentSabotage;

    #endregion

    #region Snapshot Management

    /// <summary>
    /// Runs after each action that did not throw. With SnapshotEvents 100, a snapshot is taken once
    /// 100 events have built up, or earlier once SnapshotIntervalMs has passed since the last save.
    /// </summary>
    private void CheckSnapshot()
    {
        var shouldSnapshot = _snapshotEventCounter >= _config.SnapshotEvents ||
                            (DateTime.UtcNow - _lastSnapshotTime).TotalMilliseconds >= _config.SnapshotIntervalMs;

        if (shouldSnapshot)
        {
            SaveSnapshot();
        }
    }

    /// <summary>
    /// The lists are new copies but hold the same Player objects the actor keeps mutating.
    /// LastEventId records how far the WAL had got, and the counter and timer reset once the save
    /// returns.
    /// </summary>
    private void SaveSnapshot()
    {
        var snapshot = new LobbySnapshot
        {
            LobbyId = _lobbyId,
            LastEventId = _eventId,
            Phase = _phase,
            Players = _players.Values.ToList(),
            Bodies = _bodies.ToList(),
            Tasks = _tasks.ToList(),
            CurrentMeeting = _currentMeeting,
            PlayAreaCenter = Settings.PlayAreaCenter,
            PlayAreaRadius = Settings.PlayAreaRadius,
            ImpostorCount = Settings.ImpostorCount,
            TiePolicy = Settings.TiePolicy,
            Checksum = ""
        };

        _persistence.SaveSnapshot(_lobbyId, snapshot);
        _snapshotEventCounter = 0;
        _lastSnapshotTime = DateTime.UtcNow;
    }

    #endregion

    /// <summary>
    /// Stops the loop by cancelling, but unlike ArchiveAndCloseAsync it neither waits for the loop
    /// nor saves a snapshot or archives.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
