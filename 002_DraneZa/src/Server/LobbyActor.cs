/*
 * Runs one lobby as an actor. AddPlayerAsync, HandleMessageAsync and RemovePlayerAsync each wrap
 * their input in a LobbyAction with a TaskCompletionSource and add it to a BlockingCollection. A
 * single background loop, started by the constructor, takes the actions one at a time and
 * completes each caller's task. While _game is null the roster lives in _players; when it is set,
 * queries and handlers read its Players instead. Every outgoing message and WAL event takes the
 * next value of _eventCounter, and snapshots go to Persistence. Connection registration, the admin
 * queries and TryKickPlayer run on the calling thread, outside the mailbox.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using DraneZa.Shared;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// A virtual actor representing a single lobby instance.
/// All state mutations happen in a single-threaded mailbox to avoid locks.
/// </summary>
public class LobbyActor : IDisposable
{
    private readonly ILogger _logger;
    private readonly Persistence _persistence;
    private readonly RelayClient _relayClient;
    /// <summary>
    /// Cancelled in Dispose to end the consuming loop in ProcessMailboxAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    private readonly Task _processingTask;

    // Mailbox
    private readonly BlockingCollection<LobbyAction> _mailbox = [];

    // State (only accessed from processing loop)
    private GameState? _game;
    /// <summary>
    /// Lobby roster keyed by client UUID. HandleAddPlayer writes it, HandleRemovePlayer removes
    /// from it, and it is the only source for PlayerCount.
    /// </summary>
    private readonly Dictionary<string, Player> _players = [];
    /// <summary>
    /// Concurrent because RegisterConnection and UnregisterConnection change it from callers'
    /// threads while broadcasts iterate it from the loop and from discarded send tasks.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientConnection> _connections = [];
    /// <summary>
    /// Client UUIDs added by TryKickPlayer; HandleMessageAction checks this set before doing
    /// anything else with a message.
    /// </summary>
    private readonly HashSet<string> _bannedPlayers = [];
    /// <summary>
    /// The lobby-wide and per-round cheat score maps are handed by reference to message handlers
    /// through MessageContext, which update them.
    /// </summary>
    private readonly Dictionary<string, int> _lobbyCheatScores = [];
    private readonly Dictionary<string, int> _roundCheatScores = [];
    /// <summary>
    /// Shared sequence source: SendToClient, Broadcast, PersistEventAsync and several handlers
    /// increment it, so SeqNums on outgoing messages and WAL EventIds only grow within one actor.
    /// </summary>
    private long _eventCounter;
    /// <summary>
    /// Incremented once per BroadcastPositions call and used only to pick the jitter delay.
    /// </summary>
    private long _positionBroadcastCounter;

    public LobbySettings Settings { get; }
    /// <summary>
    /// Reports Lobby whenever no GameState exists.
    /// </summary>
    public GamePhase Phase => _game?.Phase ?? GamePhase.Lobby;
    /// <summary>
    /// Counts only _players, not _game.Players.
    /// </summary>
    public int PlayerCount => _players.Count;
    /// <summary>
    /// Set on every add, on every remove and on each message from a client that is not banned;
    /// LobbyManager compares it with the idle timeout.
    /// </summary>
    public DateTime LastActivity { get; private set; }
    public DateTime CreatedAt { get; }
    public string LobbyId => Settings.LobbyId;
    public string JoinCode => Settings.JoinCode;
    public DateTime? PhaseEndTime => _game?.PhaseEndTime;
    public Sabotage? ActiveSabotage => _game?.CurrentSabotage;
    public MapData? MapData => _game?.MapData;

    public LobbyActor(
        LobbySettings settings,
        ILogger logger,
        Persistence persistence,
        RelayClient relayClient)
    {
        Settings = settings;
        _logger = logger;
        _persistence = persistence;
        _relayClient = relayClient;
        LastActivity = DateTime.UtcNow;
        CreatedAt = DateTime.UtcNow;
        // The token source must exist before the loop starts at the end of the constructor,
        // because ProcessMailboxAsync reads its token immediately.
        _cts = new CancellationTokenSource();
        // Seeds the counter with whole milliseconds elapsed since a fixed epoch, multiplied by
        // 1000. An actor created 5 ms after the epoch starts at 5000, so an actor created later
        // starts higher and has room for 1000 increments per elapsed millisecond before reaching a
        // later actor's seed.
        _eventCounter = (long)(DateTime.UtcNow.Subtract(new DateTime(2025, 1, 1)).TotalMilliseconds)*1000;
        _logger.LogInformation("New _eventCounter: {ec}", _eventCounter);

        // Start the processing loop
        _processingTask = Task.Run(ProcessMailboxAsync);
        _logger.LogInformation("Lobby {LobbyId} actor started", LobbyId);
    }

    /// <summary>
    /// Add a player to the lobby (enqueued to mailbox).
    /// </summary>
    public Task AddPlayerAsync(string clientUuid, string displayName, bool isOwner)
    {
        // The returned task completes only once the loop has run the action. It faults if the
        // handler throws.
        var tcs = new TaskCompletionSource();
        // After Dispose has called CompleteAdding, Add throws here instead of returning a task.
        _mailbox.Add(new AddPlayerAction
        {
            ClientUuid = clientUuid,
            DisplayName = displayName,
            IsOwner = isOwner,
            Completion = tcs
        });
        return tcs.Task;
    }

    /// <summary>
    /// Register a client connection for this lobby.
    /// </summary>
    public void RegisterConnection(string clientUuid, ClientConnection connection)
    {
        // The indexer replaces any connection already stored for the same UUID, so a reconnecting
        // client takes over the entry.
        _connections[clientUuid] = connection;
        _logger.LogDebug("Connection registered for {ClientUuid} in lobby {LobbyId}", clientUuid, LobbyId);
    }

    /// <summary>
    /// Unregister a client connection.
    /// </summary>
    public void UnregisterConnection(string clientUuid)
    {
        // Does nothing if the UUID has no connection.
        _connections.TryRemove(clientUuid, out _);
        _logger.LogDebug("Connection unregistered for {ClientUuid} in lobby {LobbyId}", clientUuid, LobbyId);
    }

    /// <summary>
    /// Handle an incoming message (enqueued to mailbox).
    /// </summary>
    public Task HandleMessageAsync(string clientUuid, Message message)
    {
        var tcs = new TaskCompletionSource();
        _mailbox.Add(new HandleMessageAction
        {
            ClientUuid = clientUuid,
            Message = message,
            Completion = tcs
        });
        return tcs.Task;
    }

    /// <summary>
    /// Remove a player from the lobby (enqueued to mailbox).
    /// </summary>
    public Task RemovePlayerAsync(string clientUuid, string? reason = null)
    {
        var tcs = new TaskCompletionSource();
        _mailbox.Add(new RemovePlayerAction
        {
            ClientUuid = clientUuid,
            Reason = reason,
            Completion = tcs
        });
        return tcs.Task;
    }

    /// <summary>
    /// Get the current lobby state for joining players.
    /// </summary>
    public LobbyState GetLobbyState()
    {
        // With no GameState, builds the state from Settings and the local roster. OwnerPlayerId is
        // an empty string when no player is marked owner, and AllowJoinInProgress is sent as false
        // whatever Settings holds.
        if (_game == null)
        {
            return new LobbyState
            {
                Lobby = new LobbyInfo
                {
                    LobbyId = LobbyId,
                    JoinCode = JoinCode,
                    OwnerPlayerId = _players.Values.FirstOrDefault(p => p.IsOwner)?.Id ?? "",
                    MaxPlayers = Constants.Lobby.MaxPlayers,
                    MinPlayers = Constants.Lobby.MinPlayers,
                    ImpostorCount = Settings.ImpostorCount,
                    TaskCount = Settings.TaskCount,
                    TiePolicy = Settings.TiePolicy,
                    EmergencyMeetingCooldownMs = Settings.EmergencyMeetingCooldownMs,
                    MaxEmergencyMeetingsPerPlayer = Settings.MaxEmergencyMeetingsPerPlayer,
                    AllowJoinInProgress = false,
                    EmergencyMeetingLocation = Settings.EmergencyMeetingLocation,
                    MapDataPayload = Settings.MapDataPayload
                },
                Players = GetBroadcastableLobbyPlayers(),
                Tasks = [],
                BodiesReported = [],
                Phase = GamePhase.Lobby,
                PhaseEndTime = null,
                Sabotage = null
            };
        }

        return _game.GetStateSnapshot();
    }

    /// <summary>
    /// Get player info for admin view.
    /// </summary>
    public IEnumerable<AdminPlayerInfo> GetPlayers()
    {
        // In the lobby phase every player is reported as an alive Crewmate with cheat score 0, and
        // an unknown position is reported as 0,0.
        if (_game == null)
        {
            return _players.Values.Select(p => new AdminPlayerInfo
            {
                PlayerId = p.Id,
                DisplayName = p.DisplayName,
                State = PlayerState.Alive,
                Role = PlayerRole.Crewmate,
                Position = p.LastPosition ?? new Position { Lat = 0, Lon = 0 },
                IsHost = p.IsOwner,
                CheatScore = 0,
            }).ToList();
        }

        // ToList materializes the rows so the caller never enumerates the live dictionary;
        // VotedFor is always null in these rows.
        return _game.Players.Values.Select(p => new AdminPlayerInfo
        {
            PlayerId = p.Id,
            DisplayName = p.DisplayName,
            State = p.State,
            Role = p.Role,
            Position = p.LastPosition ?? new Position { Lat = 0, Lon = 0 },
            IsHost = p.IsOwner,
            CheatScore = p.CheatingScore,
            KillCooldownEnd = p.KillCooldownEnd,
            VotedFor = null
        }).ToList();
    }

    /// <summary>
    /// Get task info for admin view.
    /// </summary>
    public IEnumerable<AdminTaskInfo> GetTasks()
    {
        if (_game == null) return [];

        // Unlike GetPlayers, this result is lazy: _game.Tasks is read only when the caller
        // enumerates it.
        return _game.Tasks.Values.Select(t => new AdminTaskInfo
        {
            TaskId = t.Id,
            Name = t.Name,
            Location = t.Location,
            CompletedBy = t.CompletedBy
        });
    }

    /// <summary>
    /// Get dead bodies info for admin view.
    /// </summary>
    public IEnumerable<AdminBodyInfo> GetBodies()
    {
        if (_game == null) return [];

        return _game.DeadBodies.Select(dto => new AdminBodyInfo
        {
            VictimId = dto.DeadBody.VictimId,
            Position = dto.DeadBody.Position,
            ReportedAt = dto.ReportedAt
        });
    }

    /// <summary>
    /// Get current votes for admin view.
    /// </summary>
    public Dictionary<string, string?> GetVotes()
    {
        if (_game == null)
        {
            // In the lobby phase every player maps to null, meaning no vote.
            return _players.ToDictionary(kvp => kvp.Key, kvp => (string?)null);
        }

        return _game.Votes.ToDictionary(kvp => kvp.Key, kvp => (string?)kvp.Value);
    }

    /// <summary>
    /// Broadcast a system message to all clients.
    /// </summary>
    public void BroadcastSystemMessage(string message)
    {
        var systemMessage = new Message
        {
            T = MessageTypes.SystemMessage,
            P = new SystemMessagePayload
            {
                Message = message,
                Timestamp = DateTime.UtcNow
            }
        };

        _logger.LogInformation("Broadcasting system message: {Message}", message);
        // The broadcast task is discarded, so this method returns before any client has been sent
        // the message.
        _ = Broadcast(systemMessage);
    }

    /// <summary>
    /// Kick a player from the lobby.
    /// </summary>
    public bool TryKickPlayer(string playerId, string reason)
    {
        // Find player by ID - check both game state and local players during lobby phase
        var playerEntry = _game?.Players.FirstOrDefault(p => p.Value.Id == playerId)
            ?? _players.FirstOrDefault(p => p.Value.Id == playerId);
        // When _game exists, the left operand is a non-null KeyValuePair even if nothing matched,
        // so _players is searched only when _game is null. A missing match yields a default pair
        // whose Value is null.
        if (playerEntry.Value == null)
        {
            return false;
        }

        var clientUuid = playerEntry.Key;
        // The removal is only queued and runs later on the loop. It carries no Completion, which
        // is why HandleRemovePlayer completes with a null-conditional call.
        _mailbox.Add(new RemovePlayerAction
        {
            ClientUuid = clientUuid,
            Reason = $"Kicked: {reason}"
        });

        // The ban takes effect at once on this thread, so later messages from the client are
        // refused even before the queued removal runs.
        _bannedPlayers.Add(clientUuid);
        _logger.LogInformation("Player {PlayerId} ({ClientUuid}) banned from lobby {LobbyId}",
            playerId, clientUuid, LobbyId);

        return true;
    }

    /// <summary>
    /// Archive lobby data to disk before disposal.
    /// </summary>
    public async Task ArchiveAndCloseAsync()
    {
        // Only an unfinished game is ended, snapshotted and archived. With no GameState, or a game
        // already over, nothing is written or moved.
        if (_game != null && _game.Phase != GamePhase.GameOver)
        {
            _game.EndGame(GamePhase.GameOver, 0);
            // The snapshot is written before ArchiveLobby moves the directory, so the archived
            // copy holds the final state.
            await PersistSnapshotAsync();
            _persistence.ArchiveLobby(LobbyId);
        }
    }

    /// <summary>
    /// Broadcast all living players' positions, each with a jitter delay.
    /// </summary>
    public void BroadcastPositions()
    {
        if (_game == null || _game.Phase != GamePhase.Gameplay)
            return;

        // Dead or ejected players and players who have never reported a position are left out.
        var alivePlayers = _game.Players.Values
            .Where(p => p.State == PlayerState.Alive && p.LastPosition != null)
            .ToList();

        if (alivePlayers.Count == 0)
            return;
        
        // The counter rises once per call, so every player in one call gets the same delay.
        _positionBroadcastCounter ++;

        foreach (var player in alivePlayers)
        {
            // The delay cycles through Min up to Max minus one. If Min were 100 and Max 400,
            // counter 1 gives 1 % 300 + 100 = 101 ms, and counter 300 gives 0 + 100 = 100 ms.
            var jitterMs = (_positionBroadcastCounter % (Constants.Networking.MaxEchosDelayMs-Constants.Networking.MinEchosDelayMs)) + Constants.Networking.MinEchosDelayMs;
            var message = new Message
            {
                T = MessageTypes.PositionBroadcast,
                P = new PositionBroadcastPayload
                {
                    PlayerId = player.Id,
                    Position = player.LastPosition!,
                    Timestamp = DateTime.UtcNow
                }
            };
            // Player Id equals the client UUID that keys _connections, so a player is never sent
            // its own position. Each call reserves its SeqNum before its delay starts.
            _ = Broadcast(message, excludeClient: player.Id, delay: (int)jitterMs);
            _logger.LogTrace("Broadcasted position for {PlayerId} in lobby {LobbyId} (jitter: {JitterMs}ms)", player.Id, LobbyId, jitterMs);
        }
    }

    /// <summary>
    /// Check if comms sabotage is blocking location updates.
    /// </summary>
    public bool IsCommsBlocked()
    {
        return _game?.IsCommsBlocked(DateTime.UtcNow) ?? false;
    }

    /// <summary>
    /// Check if meltdown sabotage is active.
    /// </summary>
    public bool IsMeltdownActive()
    {
        return _game?.IsMeltdownActive() ?? false;
    }

    /// <summary>
    /// Get the current active sabotage.
    /// </summary>
    public Sabotage? GetCurrentSabotage()
    {
        if (_game == null)
            return null;
        return _game.CurrentSabotage;
    }

    /// <summary>
    /// Main message processing loop - runs in background.
    /// </summary>
    private async Task ProcessMailboxAsync()
    {
        // Cancelling _cts in Dispose makes the enumerator itself throw OperationCanceledException,
        // which ends this loop outside the try. The catch below handles only cancellation raised
        // while an action runs.
        foreach (var action in _mailbox.GetConsumingEnumerable(_cts.Token))
        {
            try
            {
                // Awaiting each action before taking the next keeps handlers from overlapping, but
                // sends they start with a discarded task keep running alongside later actions.
                await ProcessAction(action);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing action {ActionType} in lobby {LobbyId}",
                    action.GetType().Name, LobbyId);
                // Completion is null on internally queued actions, hence the null-conditional
                // call. TrySetException does not throw if the task was already completed.
                action.Completion?.TrySetException(ex);
            }
        }
    }

    private async Task ProcessAction(LobbyAction action)
    {
        // An action type with no case here is dropped, and its Completion is never completed.
        switch (action)
        {
            case AddPlayerAction add:
                await HandleAddPlayer(add);
                break;
            case RemovePlayerAction remove:
                await HandleRemovePlayer(remove);
                break;
            case HandleMessageAction handle:
                await HandleMessageAction(handle);
                break;
            case CloseMeetingAction close:
                await HandleCloseMeeting(close);
                break;
            case CheckMeetingArrivalAction check:
                await HandleCheckMeetingArrival(check);
                break;
            case RepairCompleteAction repair:
                await HandleRepairComplete(repair);
                break;
            case SabotageMeltdownAction meltdown:
                await HandleSabotageMeltdown(meltdown);
                break;
            case SabotageExpireAction expire:
                await HandleSabotageExpire(expire);
                break;
        }
    }

    private async Task HandleAddPlayer(AddPlayerAction action)
    {
        // Once a GameState exists, joining completes without adding the player to any roster.
        if (_game != null)
        {
            action.Completion.SetResult();
            return;
        }

        // Create player with default settings; actual values will be synced from host
        var player = new Player
        {
            Id = action.ClientUuid,
            DisplayName = action.DisplayName,
            JoinedAt = DateTime.UtcNow,
            IsOwner = action.IsOwner || _players.Count == 0,
            State = PlayerState.Alive,
            Role = PlayerRole.Crewmate,
            IsConnected = true,
            LastActivity = DateTime.UtcNow
        };

        // The first player into an empty roster becomes owner even when IsOwner is false. A rejoin
        // with the same UUID replaces the entry, resetting JoinedAt.
        _players[action.ClientUuid] = player;
        LastActivity = DateTime.UtcNow;

        _logger.LogInformation("Player {ClientUuid} added to lobby {LobbyId} (local lobby, no GameState yet)",
                action.ClientUuid, LobbyId);

        action.Completion.SetResult();
    }

    private async Task HandleRemovePlayer(RemovePlayerAction action)
    {
        // The player is dropped from both rosters, but a player_left WAL event is written only
        // when a GameState exists. The connection stays registered.
        _players.Remove(action.ClientUuid);

        if (_game != null)
        {
            _game.Players.Remove(action.ClientUuid);

            await PersistEventAsync("player_left", new
            {
                PlayerId = action.ClientUuid,
                Reason = action.Reason
            });

            _logger.LogInformation("Player {ClientUuid} removed from lobby {LobbyId}",
                action.ClientUuid, LobbyId);
        }

        LastActivity = DateTime.UtcNow;
        action.Completion?.SetResult();
    }

    private async Task HandleMessageAction(HandleMessageAction action)
    {
        // Check if banned
        if (_bannedPlayers.Contains(action.ClientUuid))
        {
            // A banned client only gets a kicked error echoing its message Id. The message is not
            // handled and LastActivity is not touched.
            await SendToClient(action.ClientUuid, new Message
            {
                T = MessageTypes.ServerError,
                Id = action.Message.Id,
                P = new ErrorPayload
                {
                    Code = "kicked",
                    Reason = "You have been removed from this lobby"
                }
            });
            action.Completion.SetResult();
            return;
        }

        LastActivity = DateTime.UtcNow;
        // Prefers the game roster and falls back to the lobby roster; null for a client in
        // neither.
        var player = _game?.Players.GetValueOrDefault(action.ClientUuid)
            ?? _players.GetValueOrDefault(action.ClientUuid);

        // Store position history for host teleport anti-cheat
        var killCooldownBefore = player?.KillCooldownEnd;
        // The cooldown is captured before the handler runs so a change can be detected afterwards.
        // An unknown client gets a throwaway Player so StorePosition always receives an object.
        var positionPlayer = player ?? new Player { Id = action.ClientUuid, DisplayName = "", Role = PlayerRole.Crewmate, State = PlayerState.Alive, IsConnected = true, JoinedAt = DateTime.UtcNow };
        _game?.StorePosition(positionPlayer);

        // Handlers receive live references to the rosters and cheat score maps plus callbacks into
        // this actor. EventCounter is copied in as a value, so handler changes to it do not reach
        // _eventCounter.
        var ctx = new MessageContext
        {
            ClientUuid = action.ClientUuid,
            Message = action.Message,
            GameState = _game,
            Player = player,
            Players = _players,
            EventCounter = _eventCounter,
            CheatScores = _lobbyCheatScores,
            RoundCheatScores = _roundCheatScores,
            BroadcastSystemMessage = BroadcastSystemMessage,
            Logger = _logger,
            PersistEvent = payload => PersistEventAsync(action.Message.T, payload),
            PersistSnapshot = PersistSnapshotAsync,
            OnPhaseChanged = ScheduleMeetingCloseTimer,
            OnSpawnPositionsReady = OnSpawnPositionsReady,
            PersistCheatScores = PersistCheatScores,
            SendToClient = SendToClient,
            Broadcast = async (m) =>
            {
                // Unlike Broadcast, this relay skips the sending client, uses one counter value
                // for every recipient, applies no delay and does not await the sends.
                _eventCounter++;
                foreach(var conn in _connections.Values.Where(c => c.ClientUuid != action.ClientUuid))
                    _= conn.SendAsync(m with{SeqNum = _eventCounter});
            }
        };

        // Dispatches on the message type and returns a success flag and an optional error payload.
        var (success, error) = await MessageHandlerRegistry.HandleAsync(action.Message.T, ctx);

        // The error reply echoes the request Id. SendToClient replaces the SeqNum set here with a
        // freshly incremented counter value.
        if (!success && error != null)
        {
            await SendToClient(action.ClientUuid, new Message
            {
                T = MessageTypes.ServerError,
                Id = action.Message.Id,
                SeqNum = _eventCounter,
                P = error
            });
        }
        else if ((action.Message.T == MessageTypes.PositionUpdate) && player != null && player.KillCooldownEnd != killCooldownBefore)
        {
            // Reached only for a known player whose kill cooldown changed during a position
            // update. Here player and positionPlayer are the same object. A change to null sends
            // nothing; otherwise only that player is told, with reason host_teleport, and the
            // change is logged to the WAL.
            player.KillCooldownEnd = positionPlayer.KillCooldownEnd;
            if (player.KillCooldownEnd != null)
            {
                var killCooldownMessage = new Message
                {
                    T = MessageTypes.KillCooldown,
                    SeqNum = _eventCounter,
                    P = new KillCooldownPayload
                    {
                        KillCooldownEnd = player.KillCooldownEnd.Value,
                        Reason = "host_teleport"
                    }
                };

                await SendToClient(action.ClientUuid, killCooldownMessage);

                await PersistEventAsync("kill_cooldown", new
                {
                    PlayerId = player.Id,
                    CooldownEnd = player.KillCooldownEnd
                });
            }
        }

        // Completion is set only when the handler returns. If it throws, the loop's catch faults
        // the caller's task instead.
        action.Completion.SetResult();
    }

    private Task HandleCloseMeeting(CloseMeetingAction action)
    {
        // Acts only if the meeting is still the active one, so a close action for an earlier or
        // already ended meeting does nothing.
        if (_game?.ActiveMeeting?.Id == action.MeetingId)
        {
            _game.EndMeeting();
            // Broadcast increments the counter again and stamps its own SeqNum, so the value set
            // on this message is replaced.
            _eventCounter++;

            var endMessage = new Message
            {
                T = MessageTypes.MeetingEnd,
                SeqNum = _eventCounter,
                P = new MeetingEndPayload
                {
                    MeetingId = action.MeetingId,
                    EjectedPlayerId = _game.Players.Values.FirstOrDefault(p => p.State == PlayerState.Ejected)?.Id,
                    WasImpostor = _game.Players.Values.FirstOrDefault(p => p.State == PlayerState.Ejected)?.Role == PlayerRole.Impostor,
                    VoteTally = new Dictionary<string, string?>(),
                    SkipVoted = false,
                    EndTime = DateTime.UtcNow
                }
            };

            _ = Broadcast(endMessage);
            _ = PersistSnapshotAsync();

            _logger.LogInformation("Meeting {MeetingId} ended in lobby {LobbyId}", action.MeetingId, LobbyId);
        }

        return Task.CompletedTask;
    }

    private async Task HandleCheckMeetingArrival(CheckMeetingArrivalAction action)
    {
        if (_game == null)
            return;

        var meeting = _game.ActiveMeeting;
        // A check queued for a meeting that has since ended or been replaced does nothing.
        if (meeting == null || meeting.Id != action.MeetingId)
            return;

        // Check all participants who haven't arrived yet
        foreach (var playerId in meeting.Participants.ToList())
        {
            if (meeting.Arrived.Contains(playerId))
                continue;

            var player = _game.Players.GetValueOrDefault(playerId);
            // Players with no known position are skipped and stay unarrived, which keeps the
            // meeting open.
            if (player == null || player.LastPosition == null)
                continue;

            var distance = MapHelper.PositionDistance(player.LastPosition, meeting.Location);
            // Arrival means a distance to the meeting location within MeetingArrivalRadiusMeters.
            // Once added, a player stays arrived.
            if (distance <= Constants.Cheats.MeetingArrivalRadiusMeters)
            {
                meeting.Arrived.Add(playerId);
                _logger.LogDebug("Player {PlayerId} arrived at meeting {MeetingId}", playerId, meeting.Id);
            }
        }

        // Check if all participants arrived
        if (meeting.Arrived.Count >= meeting.Participants.Count)
        {
            // The comparison is at least rather than equal, so extra entries in Arrived cannot
            // keep the meeting open.
            _logger.LogInformation("All participants arrived at meeting {MeetingId} in lobby {LobbyId}", meeting.Id, LobbyId);
            // Proceed to end the meeting with no eject
            _game.EndMeeting();
            _game.StartGameplayPhase();
            // Queues removal of connected clients that are not in the game roster. The removals
            // run only after this action finishes.
            EnqueueClientReconnect();
            // Broadcast PhaseChange to gameplay so clients restore normal state
            var phaseChangePayload = new PhaseChangePayload
            {
                Phase = GamePhase.Gameplay,
                PhaseEndTime = _game.PhaseEndTime ?? throw new InvalidOperationException("PhaseEndTime is required"),
                Reason = "meeting_complete"
            };
            // If StartGameplayPhase left PhaseEndTime null, building the payload above throws
            // after the meeting has already ended and removals were queued; the loop then logs the
            // error. Broadcast replaces this SeqNum.
            var phaseChangeMessage = new Message
            {
                T = MessageTypes.PhaseChange,
                SeqNum = _eventCounter,
                P = phaseChangePayload
            };
            _ = Broadcast(phaseChangeMessage);
            _ = PersistSnapshotAsync();
        }
    }

    private async Task HandleRepairComplete(RepairCompleteAction action)
    {
        if (_game == null)
            return;

        var sabotage = _game.CurrentSabotage;
        // Ignores repairs for a sabotage that is no longer current.
        if (sabotage == null || sabotage.Id != action.SabotageId)
            return;

        // Check if player is at the repair station
        var player = _game.Players.GetValueOrDefault(action.PlayerId);
        // Unknown players and players with no position are ignored without a reply.
        if (player == null || player.LastPosition == null)
            return;

        // StationId must be a numeric index. A non-numeric value or an index outside
        // StationPositions throws, and the loop logs the exception.
        var stationIdx = int.Parse(action.StationId);
        var station = sabotage.StationPositions[stationIdx];
        // Index 0 is measured against LightsCenter and every other index against ElectricalCenter.
        // MapData is assumed present.
        var dist = MapHelper.PositionDistance(stationIdx == 0 ? _game.MapData!.LightsCenter : _game.MapData!.ElectricalCenter, player.LastPosition);
        if (dist > Constants.Gameplay.SabotageStationRadiusM)
        {
            await SendToClient(action.PlayerId, new Message
            {
                T = MessageTypes.ServerError,
                SeqNum = _eventCounter,
                P = new ErrorPayload
                {
                    Code = "sabotage_station_far",
                    Reason = "Too far from repair station"
                }
            });
            return;
        }

        // The Contains check keeps one entry per station, so repeating a repair adds nothing.
        if (!_game.RepairedStations.Contains(stationIdx))
            _game.RepairedStations.Add(stationIdx);

        _logger.LogInformation("Station {StationId} repaired in lobby {LobbyId}", action.StationId, LobbyId);

        // Check if all stations are repaired
        if (_game.AreAllStationsRepaired())
        {
            // The sabotage is cleared only when AreAllStationsRepaired reports every station done;
            // clients then get a SabotageBroadcast with a null sabotage.
            _logger.LogInformation("All sabotage stations repaired, clearing sabotage in lobby {LobbyId}", LobbyId);
            _game.CurrentSabotage = null;

            // Broadcast sabotage cleared
            _eventCounter++;
            var clearedMessage = new Message
            {
                T = MessageTypes.SabotageBroadcast,
                SeqNum = _eventCounter,
                P = new SabotageBroadcastPayload
                {
                    Sabotage = null,
                    StationId = null,
                    StationCompleted = null
                }
            };

            _ = Broadcast(clearedMessage);
            _ = PersistSnapshotAsync();
        }
    }

    private Task HandleSabotageMeltdown(SabotageMeltdownAction action)
    {
        if (_game == null)
            return Task.CompletedTask;

        var sabotage = _game.CurrentSabotage;
        // A timer action for a sabotage that has since been repaired or replaced is ignored.
        if (sabotage == null || sabotage.Id != action.SabotageId)
            return Task.CompletedTask;

        // Check if meltdown has now timed out (4 minutes elapsed)
        if (!_game.IsMeltdownActive())
        {
            // The game ends only if the meltdown is no longer active when this action runs;
            // otherwise nothing changes.
            _game.EndGame(GamePhase.CrewmateVictoryImpostorsWin, 3);
            _ = PersistSnapshotAsync();
            _logger.LogInformation("Meltdown timed out in lobby {LobbyId}, Crewmates win", LobbyId);
        }

        return Task.CompletedTask;
    }

    private Task HandleSabotageExpire(SabotageExpireAction action)
    {
        if (_game == null)
            return Task.CompletedTask;

        var sabotage = _game.CurrentSabotage;
        if (sabotage == null || sabotage.Id != action.SabotageId)
            return Task.CompletedTask;

        // Check if comms sabotage has expired (1 minute elapsed)
        if (!_game.IsCommsBlocked(DateTime.UtcNow))
        {
            // Clears the sabotage only if comms are no longer blocked at this moment; an action
            // that runs earlier changes nothing.
            _game.CurrentSabotage = null;
            _ = PersistSnapshotAsync();
            _logger.LogInformation("Comms sabotage expired in lobby {LobbyId}", LobbyId);
        }

        return Task.CompletedTask;
    }

    private async Task PersistEventAsync(string eventType, object payload)
    {
        // Each event takes the next counter value as its EventId. Persistence names one file per
        // EventId, so the ever-rising counter keeps files in a lobby from overwriting each other
        // and keeps name order equal to event order.
        _eventCounter++;
        var evt = new GameEvent
        {
            EventId = _eventCounter,
            EventType = eventType,
            Timestamp = DateTime.UtcNow,
            Payload = payload
        };
        // The write is synchronous; the method only looks asynchronous to fit the callback shape.
        _persistence.AppendToWal(LobbyId, evt);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Overwrites the lobby's single snapshot file; with no GameState it writes nothing.
    /// </summary>
    private async Task PersistSnapshotAsync()
    {
        if (_game == null) return;

        var snapshot = _game.GetSnapshot();
        _persistence.SaveSnapshot(LobbyId, snapshot);
        await Task.CompletedTask;
    }

    private async Task PersistCheatScores()
    {
        // Advances the counter and records it in the game state before snapshotting, so the
        // snapshot carries the new sequence value.
        _eventCounter++;
        _game?.SetSeqNum(_eventCounter);
        if (_game != null)
            await PersistSnapshotAsync();
    }

    /// <summary>
    /// Passed as the OnPhaseChanged callback. When a GameState exists it only logs the phase; it
    /// schedules nothing.
    /// </summary>
    private void ScheduleMeetingCloseTimer(GamePhase phase)
    {
        if (_game == null)
            return;

        _logger.LogDebug("Phase changed to {Phase} in lobby {LobbyId}", phase, LobbyId);
    }

    private void OnSpawnPositionsReady(Message spawnPositionsMessage)
    {
        // Broadcast spawn positions to all connected clients with sequence number
        _eventCounter++;
        _game?.SetSeqNum(_eventCounter);
        // Broadcast increments again and overrides this SeqNum. With the counter at 100, the game
        // records 101 and clients receive 102.
        var messageWithSeqNum = spawnPositionsMessage with { SeqNum = _eventCounter };
        _ = Broadcast(messageWithSeqNum);
    }

    private async Task SendToClient(string clientUuid, Message message)
    {
        // The counter rises even when the client has no connection, in which case the message is
        // dropped.
        _eventCounter++;
        if (_connections.TryGetValue(clientUuid, out var conn))
        {
            await conn.SendAsync(message with { SeqNum = _eventCounter });
        }
    }

    private async Task Broadcast(Message message, string? excludeClient = null, int delay = 0)
    {
        // The SeqNum is taken before the delay, so a delayed position broadcast can reach clients
        // after messages with higher SeqNums.
        var seqNum = ++_eventCounter;
        if (delay > 0)
            await Task.Delay(delay);
        // Enumerating the concurrent dictionary tolerates registrations and removals during the
        // loop.
        foreach (var kvp in _connections)
        {
            if (kvp.Key == excludeClient)
                continue;

            // Sends are awaited one by one, so a slow connection delays everyone after it, and an
            // exception from one SendAsync ends the loop for the rest.
            await kvp.Value.SendAsync(message with { SeqNum = seqNum });
        }
    }

    private void EnqueueClientReconnect()
    {
        var clientUuids = _game!.Players.Values
            .Select(p => p.Id)
            .ToHashSet();

        // ToList snapshots the keys. Each connection whose UUID is not a game player gets a queued
        // RemovePlayerAction with reason exit_game and no Completion.
        foreach(var clientUuid in _connections.Keys.ToList())
        {   
            if (clientUuids.Contains(clientUuid) == false) // exclude host
                _mailbox.Add(new RemovePlayerAction
                {
                    ClientUuid = clientUuid,
                    Reason = "exit_game"
                });
        }
    }

    private IReadOnlyList<Player> GetBroadcastableLobbyPlayers()
    {
        // Only Id, DisplayName, JoinedAt and IsOwner are copied, so positions, roles and activity
        // stay off the wire.
        return _players.Values
            .Select(player => new Player
            {
                Id = player.Id,
                DisplayName = player.DisplayName,
                JoinedAt = player.JoinedAt,
                IsOwner = player.IsOwner
            })
            .ToList();
    }

    // IDisposable for cleanup
    public void Dispose()
    {
        // Cancel stops the loop and CompleteAdding makes further Add calls throw. Actions still
        // queued are not processed, so their callers' tasks never complete.
        _cts.Cancel();
        _mailbox.CompleteAdding();
        _mailbox.Dispose();
        _cts.Dispose();
        GC.SuppressFinalize(this);
    }
}


// Mailbox action types
internal abstract class LobbyAction
{
    /// <summary>
    /// Set by the public enqueue methods; null on actions queued internally, which is why some
    /// handlers complete it with a null-conditional call.
    /// </summary>
    public TaskCompletionSource Completion { get; set; } = null!;
}

internal class AddPlayerAction : LobbyAction
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    /// <summary>
    /// Combined in HandleAddPlayer with the rule that the first player in an empty lobby is always
    /// owner.
    /// </summary>
    public bool IsOwner { get; set; }
}

internal class RemovePlayerAction : LobbyAction
{
    public required string ClientUuid { get; set; }
    public string? Reason { get; set; }
}

internal class HandleMessageAction : LobbyAction
{
    public required string ClientUuid { get; set; }
    public required Message Message { get; set; }
}

internal class CloseMeetingAction : LobbyAction
{
    public required string MeetingId { get; set; }
}

internal class CheckMeetingArrivalAction : LobbyAction
{
    public required string MeetingId { get; set; }
}

internal class RepairCompleteAction : LobbyAction
{
    public required string SabotageId { get; set; }
    /// <summary>
    /// Parsed as an integer index into StationPositions; 0 selects the lights station position.
    /// </summary>
    public required string StationId { get; set; }
    public required string PlayerId { get; set; }
}

internal class SabotageMeltdownAction : LobbyAction
{
    public required string SabotageId { get; set; }
}

internal class SabotageExpireAction : LobbyAction
{
    public required string SabotageId { get; set; }
}

/// <summary>
/// A client's connection, used to send messages to it.
/// </summary>
public class ClientConnection
{
    public required string ClientUuid { get; set; }
    /// <summary>
    /// Supplied by the connection's creator. Each send receives a copy of the message with its
    /// SeqNum already set.
    /// </summary>
    public required Func<Message, Task> SendAsync { get; set; }
}

// Extension method for Dictionary
public static class DictionaryExtensions
{
    /// <summary>
    /// Gives Dictionary the same TryRemove shape as ConcurrentDictionary through Remove(key, out
    /// value). It returns false and the default value when the key is missing.
    /// </summary>
    public static bool TryRemove<TKey, TValue>(
        this Dictionary<TKey, TValue> dict,
        TKey key,
        out TValue value)
        where TKey : notnull
    {
        return dict.Remove(key, out value);
    }
}

// Admin info types
public class AdminPlayerInfo
{
    public required string PlayerId { get; set; }
    public required string DisplayName { get; set; }
    public required PlayerState State { get; set; }
    public required PlayerRole Role { get; set; }
    public required Position Position { get; set; }
    public bool IsHost { get; set; }
    public int CheatScore { get; set; }

    /// <summary>Cooldown end time for KILL action. Only populated during Impostor rounds.</summary>
    public DateTime? KillCooldownEnd { get; set; }
    /// <summary>
    /// Not filled in by LobbyActor.GetPlayers, which always leaves it null.
    /// </summary>
    public string? VotedFor { get; set; }
}

public class AdminTaskInfo
{
    public required string TaskId { get; set; }
    public required string Name { get; set; }
    public required Position Location { get; set; }
    /// <summary>
    /// Client UUIDs of the players who completed the task; empty by default.
    /// </summary>
    public HashSet<string> CompletedBy { get; set; } = [];
}

public class AdminBodyInfo
{
    public required string VictimId { get; set; }
    public required Position Position { get; set; }
    public DateTime? ReportedAt { get; set; }
}

public class SystemMessagePayload
{
    public required string Message { get; set; }
    /// <summary>
    /// Set to the UTC time at which BroadcastSystemMessage built the message.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
