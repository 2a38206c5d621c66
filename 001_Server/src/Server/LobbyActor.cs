/*
 * Runs one lobby as an actor. Public methods wrap each request in an action object and queue it on
 * an unbounded channel. A single background loop, started in the constructor, handles the actions
 * one at a time in arrival order. Message handlers validate through GameLogic and AntiCheat, then
 * either send an error to one client or broadcast a message plus the full lobby state. Connections
 * live in a separate dictionary guarded by a lock, because registration and BroadcastPositions run
 * outside the loop. Joins and leaves are appended to the persistence WAL, with a snapshot taken
 * every 50 events.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

public class LobbyActor : IDisposable
{
    /// <summary>
    /// Assigned once, in the constructor.
    /// </summary>
    private LobbySettings _settings = null!;
    private readonly Channel<LobbyAction> _channel;
    private readonly Task _processorTask;
    private readonly GameLogic _gameLogic;
    private readonly Persistence _persistence;
    private readonly ILogger _logger;
    private readonly AntiCheat _antiCheat;
    
    // Lobby state
    private readonly Dictionary<string, Player> _players = new();
    /// <summary>
    /// Keyed by client UUID, the same as _players. A player without a registered connection
    /// receives no messages.
    /// </summary>
    private readonly Dictionary<string, ClientConnection> _connections = new();
    private readonly List<Body> _bodies = new();
    private readonly List<GameTask> _tasks = new();
    private readonly List<Meeting> _meetings = new();
    
    private GamePhase _phase = GamePhase.Lobby;
    /// <summary>
    /// Id of the most recently logged event. Ids start at 1 because LogEvent increments before
    /// assigning.
    /// </summary>
    private long _eventIdCounter = 0;
    /// <summary>
    /// Event id at which the most recent snapshot was taken.
    /// </summary>
    private long _lastSnapshotEventId = 0;
    
    public LobbySettings Settings => _settings;
    public GamePhase Phase => _phase;
    public int PlayerCount => _players.Count;
    /// <summary>
    /// Updated when messages are queued and when positions are broadcast. LobbyManager removes the
    /// lobby once this is older than IdleLobbyTtlMs.
    /// </summary>
    public DateTime LastActivity { get; private set; } = DateTime.UtcNow;

    public LobbyActor(LobbySettings settings, ILogger logger, Persistence persistence)
    {
        _settings = settings;
        _logger = logger;
        _persistence = persistence;
        _gameLogic = new GameLogic();
        _antiCheat = new AntiCheat();
        
        // The channel is unbounded, so WriteAsync never waits for space. Callers return as soon as
        // an action is queued, before it has been handled.
        _channel = Channel.CreateUnbounded<LobbyAction>();
        
        // The loop starts before the constructor finishes and runs until Dispose completes the
        // writer.
        _processorTask = Task.Run(ProcessActionsAsync);
        
        _logger.LogInformation("Lobby actor created for lobby {LobbyId}", settings.LobbyId);
    }

    /// <summary>
    /// Returns once the action is queued. The player appears in _players, and in PlayerCount, only
    /// after the loop handles it.
    /// </summary>
    public async Task AddPlayerAsync(string clientUuid, string displayName, bool isOwner)
    {
        var action = new AddPlayerAction
        {
            ClientUuid = clientUuid,
            DisplayName = displayName,
            IsOwner = isOwner
        };
        await _channel.Writer.WriteAsync(action);
    }

    /// <summary>
    /// Locked because BroadcastAsync iterates the same dictionary. Registering the same UUID again
    /// replaces the earlier connection.
    /// </summary>
    public void RegisterConnection(string clientUuid, ClientConnection connection)
    {
        lock (_connections)
        {
            _connections[clientUuid] = connection;
        }
    }

    public void UnregisterConnection(string clientUuid)
    {
        lock (_connections)
        {
            _connections.Remove(clientUuid);
        }
    }

    public async Task HandleMessageAsync(string clientUuid, Message message)
    {
        var action = new HandleMessageAction
        {
            ClientUuid = clientUuid,
            Message = message
        };
        await _channel.Writer.WriteAsync(action);
        // Activity is stamped when the message is queued, not when it is handled.
        LastActivity = DateTime.UtcNow;
    }

    public async Task RemovePlayerAsync(string clientUuid, string? reason = null)
    {
        var action = new RemovePlayerAction 
        { 
            ClientUuid = clientUuid,
            Reason = reason
        };
        await _channel.Writer.WriteAsync(action);
    }

    /// <summary>
    /// Copies the collections into new lists so they do not change under the caller, but the
    /// Player, Body, GameTask and Meeting objects inside are shared. CreatedAt holds the time of
    /// this call.
    /// </summary>
    public LobbyState GetLobbyState()
    {
        return new LobbyState
        {
            LobbyId = _settings.LobbyId,
            JoinCode = _settings.JoinCode,
            Phase = _phase,
            Players = _players.ToDictionary(p => p.Key, p => p.Value),
            Bodies = _bodies.ToList(),
            Tasks = _tasks.ToList(),
            Meetings = _meetings.ToList(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Only marks the lobby Archived and broadcasts that state. It does not stop the loop, dispose
    /// the actor or move files; LobbyManager.RemoveLobby disposes the actor afterwards.
    /// </summary>
    public async Task ArchiveAndCloseAsync()
    {
        _logger.LogInformation("Archiving lobby {LobbyId}", _settings.LobbyId);
        _phase = GamePhase.Archived;
        await BroadcastLobbyState();
    }

    /// <summary>
    /// WaitToReadAsync returns false only after the writer is completed and the queue is empty,
    /// which ends the loop. The inner TryRead loop drains whatever is queued before waiting again.
    /// </summary>
    private async Task ProcessActionsAsync()
    {
        var reader = _channel.Reader!;
        
        while (await reader.WaitToReadAsync())
        {
            while (reader.TryRead(out var action))
            {
                // A failing action is logged and skipped, so one bad message does not stop the
                // lobby.
                try
                {
                    await ProcessActionAsync(action);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing action {ActionType} in lobby {LobbyId}", 
                        action.GetType().Name, _settings.LobbyId);
                }
            }
        }
    }

    private async Task ProcessActionAsync(LobbyAction action)
    {
        // Unrecognised action types fall through and are ignored.
        switch (action)
        {
            case AddPlayerAction addPlayer:
                await HandleAddPlayerAsync(addPlayer.ClientUuid, addPlayer.DisplayName, addPlayer.IsOwner);
                break;

            case RemovePlayerAction removePlayer:
                await HandleRemovePlayerAsync(removePlayer.ClientUuid, removePlayer.Reason);
                break;

            case HandleMessageAction msg:
                await HandleMessagePayloadAsync(msg.ClientUuid, msg.Message);
                break;

            case CloseMeetingAction close:
                await HandleCloseMeetingAsync(close.MeetingId);
                break;
        }
    }

    /// <summary>
    /// Adding a UUID that is already present replaces the earlier Player object with a fresh one,
    /// dropping its role and state.
    /// </summary>
    private async Task HandleAddPlayerAsync(string clientUuid, string displayName, bool isOwner)
    {
        var player = new Player
        {
            ClientUuid = clientUuid,
            DisplayName = displayName,
            IsOwner = isOwner,
            IsConnected = true
        };

        _players[clientUuid] = player;

        // Only non-owner joins are written to the WAL.
        if (!isOwner)
            LogEvent("PlayerJoined", new { player.Id, player.DisplayName });

        // If first player, make them owner
        if (_players.Count == 1)
        {
            // Any player added to an empty lobby becomes owner, whatever flag was passed.
            player.IsOwner = true;
        }

        await BroadcastLobbyState();
    }

    private async Task HandleRemovePlayerAsync(string clientUuid, string? reason)
    {
        // Unknown UUIDs are ignored, so a removal that is queued twice takes effect only once.
        if (_players.TryRemove(clientUuid, out var player))
        {
            LogEvent("PlayerLeft", new { player.Id, player.DisplayName, reason });
            // The player is already out of _players, so this flag changes only the detached
            // object. CancelTaskIfAway frees tasks only when the player is more than 5 m away, so
            // a player who leaves while standing at their task keeps it assigned.
            player.IsConnected = false;

            // Cancel task if player has one
            _gameLogic.CancelTaskIfAway(player, _tasks);

            await BroadcastLobbyState();

            // Close lobby if empty
            if (_players.Count == 0)
            {
                // Empties the lobby's role in play: once the last player leaves it is marked
                // archived, and LobbyManager's next cleanup pass removes it because PlayerCount is
                // 0.
                await ArchiveAndCloseAsync();
            }
        }
    }

    private async Task HandleMessagePayloadAsync(string clientUuid, Message message)
    {
        // Messages from UUIDs not in this lobby get an invalid_session error, which arrives only
        // if that UUID has a registered connection.
        if (!_players.TryGetValue(clientUuid, out var player))
        {
            await SendErrorAsync(clientUuid, "invalid_session", "Игрок не найден в этом лобби");
            return;
        }
        
        switch (message.Type)
        {
            case MessageType.Heartbeat:
                // A heartbeat updates LastPositionTime without moving the player, then broadcasts
                // the full state to everyone.
                player.LastPositionTime = DateTime.UtcNow;
                await BroadcastLobbyState();
                break;

            case MessageType.LeaveLobby:
                await HandleRemovePlayerAsync(clientUuid, "Покинул лобби");
                break;

            case MessageType.StartGame:
                await HandleStartGameAsync(player);
                break;
            
            case MessageType.LocationUpdate:
                // Each handler returns early if the payload comes back null.
                var location = message.GetPayload<LocationUpdate>();
                await HandleLocationUpdateAsync(player, location);
                break;
            
            case MessageType.KillRequest:
                var killReq = message.GetPayload<KillRequest>();
                await HandleKillRequestAsync(player, killReq);
                break;
            
            case MessageType.ReportRequest:
                var reportReq = message.GetPayload<ReportRequest>();
                await HandleReportRequestAsync(player, reportReq);
                break;
            
            case MessageType.EmergencyMeetingRequest:
                var emergencyMeetingReq = message.GetPayload<EmergencyMeetingRequest>();
                await HandleEmergencyMeetingRequestAsync(player, emergencyMeetingReq);
                break;
            
            case MessageType.VoteRequest:
                var voteReq = message.GetPayload<VoteRequest>();
                await HandleVoteRequestAsync(player, voteReq);
                break;
            
            case MessageType.TaskStartRequest:
                var taskStartReq = message.GetPayload<TaskStartRequest>();
                await HandleTaskStartRequestAsync(player, taskStartReq);
                break;
            
            case MessageType.TaskProgressRequest:
                var taskProgressReq = message.GetPayload<TaskProgressRequest>();
                await HandleTaskProgressRequestAsync(player, taskProgressReq);
                break;
        }

        // Message types not listed in the switch are ignored but still count as activity.
        LastActivity = DateTime.UtcNow;
    }

    private async Task HandleStartGameAsync(Player starter)
    {
        // Checks run in the order owner, player count, phase, so a non-owner always gets
        // not_authorized, even during a game.
        if (!starter.IsOwner)
        {
            await SendErrorAsync(starter.ClientUuid, "not_authorized", "Только владелец может начать игру");
            return;
        }

        if (_players.Count < 2)
        {
            await SendErrorAsync(starter.ClientUuid, "not_enough_players", "Недостаточно игроков для начала");
            return;
        }

        if (_phase != GamePhase.Lobby)
        {
            await SendErrorAsync(starter.ClientUuid, "invalid_phase", "Игра уже идёт");
            return;
        }

        // The phase change, role assignment and task generation all happen inside one action, so
        // no other message can see a half-finished setup.
        _phase = GamePhase.Running;

        // Assign roles
        var players = _players.Values.ToList();
        _gameLogic.AssignRoles(players, _settings.ImpostorCount);

        // Generate tasks
        _tasks.Clear();
        // Tasks are replaced on every start.
        _tasks.AddRange(_gameLogic.GenerateTasks(
            _settings.TaskCount, 
            _settings.PlayAreaCenter, 
            _settings.PlayAreaRadius));

        // Send individual role assignments
        foreach (var player in players)
        {
            // Each player is sent only their own role. Players without a registered connection get
            // no role message.
            if (_connections.TryGetValue(player.ClientUuid, out var conn))
            {
                var msg = Message.Create(MessageType.RoleAssignment, new RoleAssignment
                {
                    Role = player.Role
                });
                await conn.SendAsync(msg);
            }
        }

        await BroadcastLobbyState();
    }

    private async Task HandleLocationUpdateAsync(Player player, LocationUpdate? location)
    {
        if (location == null) return;

        var oldPosition = player.LastPosition;
        // Only the dead-player rule is applied. On rejection the stored position stays as it was.
        var validationReject = _antiCheat.ValidateMovement(player, location.Position);

        if (validationReject != null)
        {
            _logger.LogWarning("Player {PlayerId} position rejected: {Reason}", player.Id, validationReject.Type);
            await SendErrorAsync(player.ClientUuid, "position_rejected", validationReject.Description);
            return;
        }

        player.LastPosition = location.Position;
        player.LastMoveTime = DateTime.UtcNow;

        // If moving during early meetings, forget them
        if (player.LastPosition != oldPosition)
        {
            // Resets EnteredMeetingAt whenever the new position differs from the old one by
            // Position's != operator, so CheckPlayerArrival stamps a fresh entry time. No
            // broadcast is sent here; positions go out through BroadcastPositions.
            player.EnteredMeetingAt = default;
        }
    }

    private async Task HandleKillRequestAsync(Player killer, KillRequest? request)
    {
        if (request == null) return;

        // TargetPlayerId is used as a key of _players, which is keyed by client UUID.
        if (!_players.TryGetValue(request.TargetPlayerId, out var victim))
        {
            await SendErrorAsync(killer.ClientUuid, "target_not_found", "Цель не найдена");
            return;
        }

        // By the time the KillApplied broadcast goes out, TryKill has already added the body and
        // marked the victim dead.
        var (success, reason, body) = _gameLogic.TryKill(killer, victim, _players, _bodies);

        if (success)
        {
            await BroadcastAsync(MessageType.KillApplied, new KillApplied
            {
                KillerId = killer.Id,
                VictimId = victim.Id,
                BodyId = body!.Id,
                BodyPosition = body.Position
            });
            // Win conditions are checked after every successful kill, so a kill that leaves
            // impostors equal to crewmates ends the game immediately.
            await EndGameIfWonAsync();
        }
        else
        {
            await SendErrorAsync(killer.ClientUuid, "kill_rejected", reason!);
        }
    }

    private async Task HandleReportRequestAsync(Player reporter, ReportRequest? request)
    {
        if (request == null) return;

        var (success, reason, body) = _gameLogic.TryReportBody(reporter, request.BodyId, _bodies);

        if (success)
        {
            // The meeting is held at the reported body's position.
            await StartMeetingAsync(MeetingType.BodyReport, reporter.Id, body!.Position, body.Id);
        }
        else
        {
            await SendErrorAsync(reporter.ClientUuid, "report_rejected", reason!);
        }
    }

    private async Task HandleEmergencyMeetingRequestAsync(Player caller, EmergencyMeetingRequest? request)
    {
        if (request == null) return;

        var (isAllowed, reason) = _gameLogic.TryCallEmergencyMeeting(
            caller, 
            _settings.MaxEmergencyMeetingsPerPlayer, 
            _settings.EmergencyMeetingCooldownMs);

        if (!isAllowed)
        {
            await SendErrorAsync(caller.ClientUuid, "emergency_meeting_rejected", reason!);
            return;
        }

        // A position sent by the caller overrides the lobby's emergency location, which
        // LobbyManager sets to the play-area centre.
        var meetingPosition = request.Position ?? _settings.EmergencyMeetingLocation;
        await StartMeetingAsync(MeetingType.Emergency, caller.Id, meetingPosition, null);
    }

    private async Task StartMeetingAsync(MeetingType type, string callerId, Position location, string? bodyId)
    {
        // The literals 15000, 45000 and 15000 equal ServerConfig's default ArrivalBaseMs,
        // VotingPhaseMs and DiscussionPhaseMs. Changing the config therefore does not change
        // meeting timings.
        var meeting = _gameLogic.StartMeeting(
            type,
            callerId,
            location,
            bodyId,
            15000,
            45000,
            15000);

        // Meetings accumulate in the list, and the vote handler always acts on the last one added.
        _meetings.Add(meeting);
        _phase = GamePhase.Meeting;
        // Only emergency meetings are charged against the caller's count and cooldown, and only
        // once the meeting has started. Body reports and rejected requests cost nothing.
        if (type == MeetingType.Emergency)
        {
            _players[callerId].EmergencyMeetingCount++;
            _players[callerId].LastEmergencyMeetingTime = DateTime.UtcNow;
        }

        await BroadcastAsync(MessageType.MeetingStarted, new MeetingStarted
        {
            MeetingId = meeting.Id,
            Type = meeting.Type,
            MeetingLocation = meeting.MeetingLocation,
            ArrivalDeadline = meeting.ArrivalDeadline,
            VotingPhaseEnd = meeting.VotingPhaseEnd,
            CalledBy = callerId,
            ReportedBodyId = bodyId
        });
    }

    private async Task HandleVoteRequestAsync(Player voter, VoteRequest? request)
    {
        if (request == null) return;

        // Votes always go to the newest meeting; TryCastVote rejects the vote if that meeting is
        // closed.
        var meeting = _meetings.LastOrDefault();
        if (meeting == null)
        {
            await SendErrorAsync(voter.ClientUuid, "vote_rejected", "Совещание не найдено");
            return;
        }

        var (success, reason) = _gameLogic.TryCastVote(voter, request.TargetPlayerId, meeting, _players);

        if (!success)
        {
            await SendErrorAsync(voter.ClientUuid, "vote_rejected", reason!);
            return;
        }

        // Votes are resolved after every accepted vote during the voting phase, so an ejection can
        // happen as soon as a majority forms, before everyone has voted.
        if (meeting.IsVotingPhase())
        {
            var (ejectedId, isTie, voteCounts) = _gameLogic.ResolveVoting(meeting, _players, _settings.TiePolicy);

            // Ties and split votes leave the meeting open; here only an ejection closes it. Under
            // TiePolicy.LastVictim the id can come from LastEmergencyVictimId.
            if (ejectedId != null)
            {
                var ejectedPlayer = _players[ejectedId];
                _gameLogic.EjectPlayer(ejectedPlayer);

                await BroadcastAsync(MessageType.PlayerEjected, new PlayerEjected
                {
                    PlayerId = ejectedId
                });

                // The meeting closes and play resumes before the win check, so if the game ends,
                // the phase goes straight on to Lobby.
                meeting.IsClosed = true;
                _phase = GamePhase.Running;
                if (await EndGameIfWonAsync())
                    return;
            }

            // This state broadcast is also sent when no one is ejected. A vote cast outside the
            // voting phase broadcasts nothing.
            await BroadcastLobbyState();
        }
    }

    private async Task HandleTaskStartRequestAsync(Player player, TaskStartRequest? request)
    {
        if (request == null) return;

        var (success, reason) = _gameLogic.TryStartTask(player, request.TaskId, _tasks);

        if (!success)
        {
            await SendErrorAsync(player.ClientUuid, "task_start_rejected", reason!);
            return;
        }

        await BroadcastLobbyState();
    }

    private async Task HandleTaskProgressRequestAsync(Player player, TaskProgressRequest? request)
    {
        if (request == null) return;

        // Each request advances the task by the default step of 1.
        var (success, reason, isCompleted) = _gameLogic.TryTaskProgress(player, request.TaskId, _tasks);

        if (!success)
        {
            await SendErrorAsync(player.ClientUuid, "task_progress_rejected", reason!);
            return;
        }

        if (isCompleted)
        {
            await BroadcastAsync(MessageType.TaskCompleted, new TaskCompleted 
            { 
                TaskId = request.TaskId, 
                PlayerId = player.Id 
            });

            // Follows the same end sequence as EndGameIfWonAsync: GameEnded, then the phase back
            // to Lobby, then the full state.
            var (gameOver, winner, gameReason) = _gameLogic.CheckWinConditions(_players, _tasks);
            if (gameOver)
            {
                await BroadcastAsync(MessageType.GameEnded, new GameEnded 
                { 
                    Winner = winner, 
                    Reason = gameReason 
                });
                // Returning to the lobby keeps players, bodies and meetings; the next StartGame
                // resets only roles and tasks.
                _phase = GamePhase.Lobby; // Return to lobby
                await BroadcastLobbyState();
                return;
            }
        }

        await BroadcastLobbyState();
    }

    // End the game when kills or ejections decide it
    private async Task<bool> EndGameIfWonAsync()
    {
        // Returns true when the game has ended, so callers can skip their own follow-up broadcast.
        var (gameOver, winner, gameReason) = _gameLogic.CheckWinConditions(_players, _tasks);
        if (!gameOver)
            return false;

        await BroadcastAsync(MessageType.GameEnded, new GameEnded { Winner = winner, Reason = gameReason });
        _phase = GamePhase.Lobby; // Return to lobby
        await BroadcastLobbyState();
        return true;
    }

    private async Task HandleCloseMeetingAsync(string meetingId)
    {
        // Unknown meeting ids are ignored; otherwise the meeting closes and the phase returns to
        // Running.
        var meeting = _meetings.FirstOrDefault(m => m.Id == meetingId);
        if (meeting == null) return;

        meeting.IsClosed = true;
        _phase = GamePhase.Running;

        await BroadcastLobbyState();
    }

    private void LogEvent(string type, object payload)
    {
        // With the pre-increment, the first event gets id 1.
        var evt = new GameEvent
        {
            Id = ++_eventIdCounter,
            Type = type,
            Payload = payload
        };

        // AppendToWal rewrites the lobby's whole WAL file, so every join or leave costs a full
        // read and write of that file.
        _persistence.AppendToWal(_settings.LobbyId, evt);

        // Periodic snapshot
        var shouldSnapshot = (_eventIdCounter - _lastSnapshotEventId) >= 50;

        // A snapshot is taken when the 50th event since the last one is logged, so at event ids
        // 50, 100, 150 and so on.
        if (shouldSnapshot)
        {
            _lastSnapshotEventId = _eventIdCounter;
            SaveSnapshot();
        }
    }

    private void SaveSnapshot()
    {
        // The snapshot references the live settings and objects; SaveSnapshot serializes it right
        // away.
        var snapshot = new LobbySnapshot
        {
            LobbyId = _settings.LobbyId,
            LastEventId = _eventIdCounter,
            Timestamp = DateTime.UtcNow,
            Settings = _settings,
            Players = _players.Values.ToList(),
            Bodies = _bodies.ToList(),
            Tasks = _tasks.ToList(),
            Meetings = _meetings.ToList(),
            Phase = _phase
        };

        _persistence.SaveSnapshot(_settings.LobbyId, snapshot);
    }

    private async Task BroadcastLobbyState()
    {
        var state = GetLobbyState();
        var broadcast = new LobbyUpdate { State = state };
        await BroadcastAsync(MessageType.LobbyUpdate, broadcast);
    }

    private async Task BroadcastAsync(MessageType type, object payload)
    {
        // The message is built once and shared by every send. Sends are started under the lock but
        // awaited outside it. If any send fails, WhenAll throws after all sends finish, and the
        // loop's catch logs the error.
        var message = Message.Create(type, payload);

        List<Task> sendTasks = new();
        
        lock (_connections)
        {
            foreach (var (clientUuid, conn) in _connections)
            {
                sendTasks.Add(conn.SendAsync(message));
            }
        }

        await Task.WhenAll(sendTasks);
    }

    private async Task SendErrorAsync(string clientUuid, string code, string details)
    {
        var error = new ServerError { Code = code, Details = details };
        var msg = Message.Create(MessageType.ServerError, error);

        lock (_connections)
        {
            if (_connections.TryGetValue(clientUuid, out var conn))
            {
                // The send is started but not awaited, so a failure is never observed here and the
                // handler carries on.
                _ = conn.SendAsync(msg);
            }
        }
    }

    /// <summary>
    /// Runs outside the action loop. It copies _players.Values into a list, starts the broadcast
    /// without waiting for it, and counts as activity.
    /// </summary>
    public void BroadcastPositions()
    {
        // Positions are broadcast only while the game is Running, not during meetings.
        if (_phase != GamePhase.Running)
            return;

        var broadcast = new PositionBroadcast
        {
            LobbyId = _settings.LobbyId,
            Players = _players.Values.ToList()
        };

        _ = BroadcastAsync(MessageType.PositionBroadcast, broadcast);
        LastActivity = DateTime.UtcNow;
    }

    public void Dispose()
    {
        // Completing the writer lets the loop handle the remaining queued actions and exit.
        // Dispose waits at most 5 seconds and returns even if the loop is still running.
        _channel.Writer.TryComplete();
        _processorTask.Wait(TimeSpan.FromSeconds(5));
        
        _logger.LogInformation("Lobby actor disposed for lobby {LobbyId}", _settings.LobbyId);
    }
}

// ==================== ACTIONS ====================

internal class AddPlayerAction : LobbyAction
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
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

// ==================== CLIENT CONNECTION ====================

public class ClientConnection
{
    public required string ClientUuid { get; set; }
    /// <summary>
    /// The actor awaits this delegate in broadcasts and role messages, but only starts it for error
    /// messages.
    /// </summary>
    public required Func<Message, Task> SendAsync { get; set; }
}
