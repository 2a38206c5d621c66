/*
 * Runs one lobby as a single-consumer actor. Public methods wrap each request as a LobbyAction and
 * write it to an unbounded channel. One loop, started in the constructor, reads the actions in
 * order and holds _stateSemaphore while ProcessActionAsync changes the Lobby. Any Delta an action
 * yields is saved as a snapshot to the event store, and the resulting state is then pushed to
 * every registered connection. Sabotages add timed background work; that work re-checks the
 * current sabotage's GUID after each delay and takes the same semaphore before changing state.
 * Dispose cancels the loop and completes the channel.
 */
namespace DraneZa.Server;

using System.Collections.Concurrent;
using System.Threading.Channels;
using DraneZa.Shared;

/// <summary>
/// Actor-based lobby that serializes all state mutations.
/// Thread-safe via channels.
/// </summary>
public partial class LobbyActor : IDisposable
{
    private readonly Lobby _lobby;
    private readonly LobbyActorEventStore _eventStore;
    private readonly ServerConfig _config;
    private readonly GameLogic _gameLogic;
    /// <summary>
    /// The path for every mutation from outside. ProcessActionsAsync is its only reader.
    /// </summary>
    private readonly Channel<LobbyAction> _actionChannel;
    private readonly Task _processorTask;
    /// <summary>
    /// Dispose cancels this source. Its token also goes into each event-store call, so writes still
    /// pending at shutdown are cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Keyed by client UUID. A concurrent dictionary is used because callers register and
    /// unregister outside the action loop while broadcasts enumerate it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientConnection> _connections;
    private int _snapshotCounter;
    private readonly SemaphoreSlim _snapshotSemaphore = new(1, 1);
    /// <summary>
    /// The action loop holds this for each action and the sabotage runner holds it for each step,
    /// so those two never change lobby state at the same time.
    /// </summary>
    private readonly SemaphoreSlim _stateSemaphore = new(1, 1);
    /// <summary>
    /// Per-player sabotage bookkeeping keyed by PlayerId: the sabotage a player is tied to, whether
    /// they stand at a repair station, and which station id they conflict on. All three are cleared
    /// together when a sabotage ends, and BuildLobbyState copies them into each PlayerView.
    /// </summary>
    private readonly Dictionary<string, string> _playerSabotages = new();
    private readonly Dictionary<string, bool> _playerRepairStationStatus = new();
    private readonly Dictionary<string, string?> _repairStationConflicts = new();

    public LobbySettings Settings => _lobby.Settings;
    public GamePhase Phase => _lobby.Phase;
    public int PlayerCount => _lobby.Players.Count;
    public DateTime LastActivity => _lobby.LastActivity;

    public LobbyActor(
        Lobby lobby,
        LobbyActorEventStore eventStore,
        ServerConfig config,
        GameLogic gameLogic)
    {
        _lobby = lobby;
        _eventStore = eventStore;
        _config = config;
        _gameLogic = gameLogic;
        // Unbounded, so WriteAsync completes without waiting for the loop, and actions queue in
        // arrival order.
        _actionChannel = Channel.CreateUnbounded<LobbyAction>();
        _cts = new CancellationTokenSource();
        _connections = new ConcurrentDictionary<string, ClientConnection>();
        _snapshotCounter = 0;

        // The loop starts here and runs until Dispose. The task is kept so Dispose can wait for
        // it.
        _processorTask = ProcessActionsAsync();
    }

    public async Task AddPlayerAsync(string clientUuid, string displayName, bool isOwner)
    {
        var action = new AddPlayerAction
        {
            ClientUuid = clientUuid,
            DisplayName = displayName,
            IsOwner = isOwner
        };

        // Returns once the action is queued, not once the player is added. The outcome arrives
        // later as a broadcast, or not at all if the join is dropped.
        await _actionChannel.Writer.WriteAsync(action);
    }

    public void RegisterConnection(string clientUuid, ClientConnection connection)
    {
        // Assigning by indexer replaces any existing handle for the same UUID, so a later
        // registration supersedes the earlier one.
        _connections[clientUuid] = connection;
    }

    public void UnregisterConnection(string clientUuid)
    {
        // Removing an unknown UUID does nothing.
        _connections.TryRemove(clientUuid, out _);
    }

    public async Task HandleMessageAsync(string clientUuid, Message message)
    {
        var action = new HandleMessageAction
        {
            ClientUuid = clientUuid,
            Message = message
        };

        await _actionChannel.Writer.WriteAsync(action);
    }

    /// <summary>
    /// Queued like a join. When the action is processed, the player's connection entry is removed
    /// as well.
    /// </summary>
    public async Task RemovePlayerAsync(string clientUuid, string? reason = null)
    {
        var action = new RemovePlayerAction
        {
            ClientUuid = clientUuid,
            Reason = reason
        };

        await _actionChannel.Writer.WriteAsync(action);
    }

    public LobbyState GetLobbyState()
    {
        // Builds the state on the caller's thread, outside the channel and the semaphore.
        return BuildLobbyState();
    }

    public async Task ArchiveAndCloseAsync()
    {
        // Sending the close request through the channel orders it after every earlier queued
        // action. ProcessActionAsync writes the archive for this action type whatever MeetingId
        // holds.
        var action = new CloseMeetingAction
        {
            MeetingId = "CLOSE" // Special marker to trigger archive
        };

        await _actionChannel.Writer.WriteAsync(action);
        // Returns after a fixed 500 ms delay rather than awaiting the archive write.
        await Task.Delay(500); // Wait for processing
    }

    public void BroadcastPositions()
    {
        // Builds a LobbyState snapshot and broadcasts it as a position update delta

        var snapshot = BuildLobbyState();
        // Periodic position pushes bypass the action loop and the event store, so no snapshot is
        // saved for them.
        var delta = new Delta
        {
            DeltaType = "position_update",
            Lobby = snapshot,
            ActingPlayerId = "system"
        };

        // The caller does not wait for the sends. Errors on individual connections are caught and
        // logged inside BroadcastAsync.
        _ = BroadcastAsync(delta);
    }

    private async Task ProcessActionsAsync()
    {
        // ReadAllAsync ends when the writer completes, and throws OperationCanceledException once
        // the token is cancelled. That exception sits outside the try, so it ends the loop and
        // leaves the processor task cancelled, which Dispose's catch absorbs.
        await foreach (var action in _actionChannel.Reader.ReadAllAsync(_cts.Token))
        {
            try
            {
                // The semaphore is taken inside the try, so the finally releases it even when
                // processing throws. One action is handled at a time, and a failing action is
                // logged and skipped.
                await _stateSemaphore.WaitAsync();
                await ProcessActionAsync(action);
            }
            catch (Exception e)
            {
                // Log error; never crash lobby task
                Console.Error.WriteLine($"Error processing action in lobby {_lobby.LobbyId}: {e}");
            }
            finally
            {
                _stateSemaphore.Release();
            }
        }
    }

    private async Task ProcessActionAsync(LobbyAction action)
    {
        // Only a non-null delta leads to a snapshot and a broadcast. Branches that return early
        // skip both.
        Delta? delta = null;

        switch (action)
        {
            case AddPlayerAction addPlayerAction:
                // Joins are accepted only during the Lobby phase. Later join requests are dropped
                // with no event and no delta.
                if (_lobby.Phase != GamePhase.Lobby)
                    return;

                var player = new Player
                {
                    ClientUuid = addPlayerAction.ClientUuid,
                    DisplayName = addPlayerAction.DisplayName,
                    IsOwner = addPlayerAction.IsOwner
                };

                // A false result from AddPlayer ends the action with no event and no broadcast.
                var added = _lobby.AddPlayer(player);
                if (!added)
                    return;

                // The join event is appended before the snapshot and broadcast, so stored history
                // is written first.
                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "PlayerJoined",
                    Timestamp = DateTime.UtcNow,
                    ClientUuid = addPlayerAction.ClientUuid,
                    DisplayName = addPlayerAction.DisplayName,
                    IsOwner = addPlayerAction.IsOwner
                }, _cts.Token);

                delta = new Delta
                {
                    DeltaType = "player_joined",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };
                break;

            case RemovePlayerAction removePlayerAction:
                // Removal is by client UUID. A null result means no such player, and nothing else
                // happens.
                var removedPlayer = _lobby.RemovePlayer(removePlayerAction.ClientUuid);
                if (removedPlayer == null)
                    return;

                // The connection is dropped before the broadcast, so the departing client does not
                // receive the player_left update.
                _connections.TryRemove(removePlayerAction.ClientUuid, out _);

                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "PlayerLeft",
                    Timestamp = DateTime.UtcNow,
                    ClientUuid = removePlayerAction.ClientUuid,
                    Reason = removePlayerAction.Reason
                }, _cts.Token);

                delta = new Delta
                {
                    DeltaType = "player_left",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = removedPlayer.PlayerId,
                    ActingPlayerName = removedPlayer.DisplayName
                };
                break;

            case HandleMessageAction handleMessageAction:
                delta = await HandleMessageInternalAsync(handleMessageAction.ClientUuid, handleMessageAction.Message);
                break;

            // Writes a one-off archive of players and the final phase, then returns without a
            // delta, so no snapshot or broadcast follows.
            case CloseMeetingAction closeMeetingAction:
                // Write final archive
                var archive = new
                {
                    LobbyId = _lobby.LobbyId,
                    JoinCode = _lobby.JoinCode,
                    CreatedAt = _lobby.CreatedAt,
                    ClosedAt = DateTime.UtcNow,
                    Players = _lobby.Players.Values.Select(p => new
                    {
                        p.PlayerId,
                        p.ClientUuid,
                        p.DisplayName,
                        p.Role,
                        p.Status,
                        p.IsOwner,
                        p.CompletedTasks
                    }).ToList(),
                    FinalPhase = _lobby.Phase.ToString()
                };

                await _eventStore.WriteArchiveAsync(_lobby.LobbyId, System.Text.Json.JsonSerializer.Serialize(archive), _cts.Token);
                return;

            case RepairCompleteAction repairCompleteAction:
                // Reuses the CompleteRepair message handling, so the same sabotage, station,
                // conflict and at-station checks apply.
                var completeMessage = new CompleteRepairMessage
                {
                    ClientUuid = repairCompleteAction.PlayerId,
                    SabotageId = repairCompleteAction.SabotageId,
                    StationId = repairCompleteAction.StationId
                };
                delta = await HandleMessageInternalAsync(repairCompleteAction.PlayerId, completeMessage);
                break;

            case SabotageMeltdownAction sabotageMeltdownAction:
                var sabotage = _lobby.GetCurrentSabotage();
                // Acts only while SabotageId still matches the current sabotage, so a timer left
                // over from an earlier sabotage does nothing.
                if (sabotage != null && sabotage.SabotageId == sabotageMeltdownAction.SabotageId)
                {
                    _lobby.Phase = GamePhase.Game;
                    _lobby.TouchLastActivity();

                    delta = new Delta
                    {
                        DeltaType = "game_over",
                        Lobby = BuildLobbyState(),
                        ActingPlayerId = "system",
                        ActingPlayerName = "System"
                    };
                }
                break;

            case SabotageExpireAction sabotageExpireAction:
                var sabotageToExpire = _lobby.GetCurrentSabotage();
                if (sabotageToExpire != null && sabotageToExpire.SabotageId == sabotageExpireAction.SabotageId)
                {
                    // Clears the active sabotage and all per-player sabotage bookkeeping before
                    // broadcasting sabotage_end.
                    _lobby.ClearCurrentSabotage();
                    foreach (var playerRecord in _playerSabotages )
                    {
                        _playerSabotages.Remove(playerRecord.Key);
                    }
                    foreach (var stationRecord in _playerRepairStationStatus )
                    {
                        _playerRepairStationStatus.Remove(stationRecord.Key);
                    }
                    foreach (var conflictRecord in _repairStationConflicts )
                    {
                        _repairStationConflicts.Remove(conflictRecord.Key);
                    }
                    _lobby.TouchLastActivity();

                    delta = new Delta
                    {
                        DeltaType = "sabotage_end",
                        Lobby = BuildLobbyState(),
                        ActingPlayerId = "system",
                        ActingPlayerName = "System"
                    };
                }
                break;
        }

        if (delta != null)
        {
            // The snapshot holds a reduced player record, the settings and the phase, but no
            // bodies, tasks or meetings. It is written before the broadcast goes out.
            await _eventStore.SnapshotAsync(_lobby.LobbyId, new
            {
                LobbyId = _lobby.LobbyId,
                JoinCode = _lobby.JoinCode,
                Players = _lobby.Players.Values.Select(p => new
                {
                    p.PlayerId,
                    p.ClientUuid,
                    p.DisplayName,
                    p.Role,
                    p.Status,
                    p.IsOwner,
                    p.CompletedTasks
                }).ToList(),
                Settings = _lobby.Settings,
                Phase = _lobby.Phase.ToString()
            }, _cts.Token);

            await BroadcastAsync(delta);
        }
    }

    private async Task<Delta?> HandleMessageInternalAsync(string clientUuid, Message message)
    {
        // Messages from a UUID with no player in this lobby are ignored. The method returns null,
        // so nothing is broadcast.
        var player = _lobby.GetPlayerByUuid(clientUuid);
        if (player == null)
            return null;

        switch (message.Type)
        {
            // The delta has no Lobby but is non-null, so it still causes a snapshot and a
            // broadcast. BroadcastAsync then uses the current phase name.
            case MessageTypes.Welcome:
            case MessageTypes.LobbyState:
                // Read-only messages, no mutation
                return new Delta
            {
                DeltaType = "no_op",
                Lobby = null,
                ActingPlayerId = player.PlayerId,
                ActingPlayerName = player.DisplayName
            };

            case "StartGame":
                // Checks run in this order: owner, then phase, then player count. Two players is
                // the minimum.
                if (!player.IsOwner)
                    return RejectedDelta("Only lobby owner can start game", player);

                if (_lobby.Phase != GamePhase.Lobby)
                    return RejectedDelta("Game already started", player);

                if (_lobby.Players.Count < 2)
                    return RejectedDelta("Insufficient players (minimum 2)", player);

                _lobby.Phase = GamePhase.Game;
                _lobby.TouchLastActivity();

                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "GameStarted",
                    Timestamp = DateTime.UtcNow
                }, _cts.Token);

                return new Delta
                {
                    DeltaType = "player_joined",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            // The message payload is not read here. The delta carries the settings the lobby
            // already has.
            case MessageTypes.UpdateSettings:
                return new Delta
                {
                    DeltaType = "settings_updated",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            case MessageTypes.PositionUpdate:
                // Each case casts with "as". A message whose Type matches but whose class differs
                // gives null, the dereference throws, and ProcessActionsAsync logs the exception.
                var posUpdate = message as PositionUpdateMessage;
                // A fresh validator is created per update, but the cheat score it raises lives on
                // the Player, so the score builds up across updates.
                var antiCheat = new AntiCheat();
                var violation = antiCheat.ValidateMovement(player, new Position(posUpdate!.Lat, posUpdate.Lon));
                if (violation != null)
                {
                    await _eventStore.AppendAsync(_lobby.LobbyId, new
                    {
                        EventType = "CheatViolation",
                        Timestamp = DateTime.UtcNow,
                        ClientUuid = clientUuid,
                        PlayerId = player.PlayerId,
                        Type = violation.Type,
                        Description = violation.Description,
                        Severity = violation.Severity
                    }, _cts.Token);
                }
                return null; // Position updates don't trigger broadcast

            case MessageTypes.StartTask:
                var startTask = message as StartTaskMessage;
                // A failed start returns a rejection. A successful start returns null, so no event
                // is stored and nothing is broadcast.
                var (started, reason) = _gameLogic.TryStartTask(player, startTask!.TaskId, _lobby.Tasks);
                if (!started)
                    return RejectedDelta(reason, player);
                return null;

            case MessageTypes.TaskProgress:
                var taskProgress = message as TaskProgressMessage;
                // StepIncrement comes from the client and is passed on as the step.
                // TryTaskProgress clamps the result at the task's step count.
                var (progressed, progressReason, isCompleted) = _gameLogic.TryTaskProgress(player, taskProgress!.TaskId, _lobby.Tasks, taskProgress.StepIncrement);
                if (!progressed)
                    return RejectedDelta(progressReason, player);

                _lobby.TouchLastActivity();

                // This branch stores no event. Only the CompleteTask branch below appends
                // TaskCompleted.
                return new Delta
                {
                    DeltaType = isCompleted ? "task_completed" : "task_progress",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            case MessageTypes.CompleteTask:
                var completeTask = message as CompleteTaskMessage;
                var taskToComplete = _lobby.Tasks.FirstOrDefault(t => t.TaskId == completeTask!.TaskId);
                // CompleteTask confirms a task whose progress is already full. It is refused
                // unless the sender is the assigned player and Progress has reached Steps, and it
                // does not change the task.
                if (taskToComplete == null || taskToComplete.AssignedPlayerId != player.PlayerId || taskToComplete.Progress < taskToComplete.Steps)
                    return RejectedDelta("Task not completed", player);

                _lobby.TouchLastActivity();
                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "TaskCompleted",
                    Timestamp = DateTime.UtcNow,
                    PlayerId = player.PlayerId,
                    TaskId = completeTask!.TaskId
                }, _cts.Token);
                return new Delta
                {
                    DeltaType = "task_completed",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            case MessageTypes.CastVote:
                var vote = message as CastVoteMessage;
                // A vote needs a current meeting. TryCastVote further requires that meeting to be
                // in its DiscussionAndVoting phase.
                var meeting = _lobby.GetCurrentMeeting();
                if (meeting == null)
                    return RejectedDelta("No active meeting", player);

                var (voteSuccess, voteReason) = _gameLogic.TryCastVote(player, vote!.TargetPlayerId, meeting, _lobby.Players);
                if (!voteSuccess)
                    return RejectedDelta(voteReason, player);

                _lobby.TouchLastActivity();
                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "VoteCast",
                    Timestamp = DateTime.UtcNow,
                    PlayerId = player.PlayerId,
                    TargetPlayerId = vote.TargetPlayerId
                }, _cts.Token);
                return new Delta
                {
                    DeltaType = "vote_cast",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            case MessageTypes.Kill:
                var kill = message as KillMessage;
                var impostor = player;
                // The victim is looked up by PlayerId, while the killer is the player found from
                // the sender's UUID.
                var victim = _lobby.GetPlayerById(kill!.VictimId);
                if (victim == null)
                    return RejectedDelta("Victim not found", player);

                // On success, TryKill marks the victim Dead and adds a Body to the lobby's list,
                // which the next broadcast shows.
                var (killSuccess, killReason, body) = _gameLogic.TryKill(impostor, victim, _lobby.Players, _lobby.Bodies);
                if (!killSuccess)
                    return RejectedDelta(killReason, player);

                _lobby.TouchLastActivity();
                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "Killed",
                    Timestamp = DateTime.UtcNow,
                    ImpostorId = player.PlayerId,
                    VictimId = kill.VictimId,
                    BodyId = body?.BodyId
                }, _cts.Token);

                return new Delta
                {
                    DeltaType = "player_killed",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            case MessageTypes.ReportBody:
                var report = message as ReportBodyMessage;
                var reporter = player;
                // The body is fetched here for its position. TryReportBody then looks it up again
                // and checks that the reporter is alive.
                var reportedBody = _lobby.Bodies.FirstOrDefault(b => b.BodyId == report!.BodyId);
                if (reportedBody == null)
                    return RejectedDelta("Body not found", player);

                var (reportSuccess, reportReason, _) = _gameLogic.TryReportBody(reporter, report!.BodyId, _lobby.Bodies);
                if (!reportSuccess)
                    return RejectedDelta(reportReason, player);

                _lobby.TouchLastActivity();
                // The phase switches to Meeting, and the meeting is placed at the body's position.
                _lobby.Phase = GamePhase.Meeting;

                // With the default config, discussion ends 15 s and voting 45 s after this call.
                var reportMeeting = _gameLogic.StartMeeting(
                    MeetingType.Report,
                    reporter.PlayerId,
                    reportedBody.Position,
                    report!.BodyId,
                    _config.ArrivalBaseMs,
                    _config.VotingPhaseMs,
                    _config.DiscussionPhaseMs);
                _lobby.CurrentMeeting = reportMeeting;

                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "BodyReported",
                    Timestamp = DateTime.UtcNow,
                    MeetingId = reportMeeting.MeetingId,
                    ReporterId = reporter.PlayerId,
                    BodyId = report!.BodyId
                }, _cts.Token);

                return new Delta
                {
                    DeltaType = "meeting_started",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = reporter.PlayerId,
                    ActingPlayerName = reporter.DisplayName
                };

            case MessageTypes.CallEmergency:
                var emergency = message as CallEmergencyMessage;
                var caller = player;
                // The per-player limit comes from config (default 2). The meeting is placed at the
                // caller's current position.
                var (canCall, emergencyReason) = _gameLogic.TryCallEmergencyMeeting(caller, _config.MaxEmergencyMeetingsPerPlayer, _config.EmergencyMeetingCooldownMs);
                if (!canCall)
                    return RejectedDelta(emergencyReason, player);

                _lobby.TouchLastActivity();
                _lobby.Phase = GamePhase.Meeting;

                var emergencyMeeting = _gameLogic.StartMeeting(
                    MeetingType.Emergency,
                    caller.PlayerId,
                    caller.Position,
                    null,
                    _config.ArrivalBaseMs,
                    _config.VotingPhaseMs,
                    _config.DiscussionPhaseMs);
                _lobby.CurrentMeeting = emergencyMeeting;

                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "EmergencyCalled",
                    Timestamp = DateTime.UtcNow,
                    MeetingId = emergencyMeeting.MeetingId,
                    CallerId = caller.PlayerId
                }, _cts.Token);

                return new Delta
                {
                    DeltaType = "meeting_started",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = caller.PlayerId,
                    ActingPlayerName = caller.DisplayName
                };

            // These three types change no state but still cause a snapshot and a broadcast.
            // EjectionResult yields no_op, Error yields gps_unavailable with the current state,
            // and GameOver yields game_over with no Lobby.
            case MessageTypes.EjectionResult:
                return new Delta
                {
                    DeltaType = "no_op",
                    Lobby = null,
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            case MessageTypes.Error:
                return new Delta
                {
                    DeltaType = "gps_unavailable",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            case MessageTypes.GameOver:
                return new Delta
                {
                    DeltaType = "game_over",
                    Lobby = null,
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            case MessageTypes.ActivateRepairStation:
                var activateStationMessage = message as ActivateRepairStation;
                // Activation is checked in this order: the station exists and is active, the
                // sabotage id matches the current one, and the sender is within
                // RepairStationDistanceM (default 300 m) of the station.
                var station = _lobby.GetRepairStation(activateStationMessage!.StationId);
                if (station == null || !station.Active)
                    return RejectedDelta("Repair station not available", player);

                var sabotage = _lobby.GetCurrentSabotage();
                if (sabotage == null || sabotage.SabotageId != activateStationMessage!.SabotageId)
                    return RejectedDelta("No matching active sabotage", player);

                var distance = DistanceMeters(player.Position, station.Position);
                if (distance > _config.RepairStationDistanceM)
                    return RejectedDelta("Too far from repair station", player);

                // After the hold delay, this callback runs on a thread-pool continuation outside
                // the action loop and semaphore. It re-reads the sabotage, the player's at-station
                // flag, the station state and any conflict, and only then echoes the activation
                // message back to that player.
                var repairCallback = async () =>
                {
                    var currentSabotage = _lobby.GetCurrentSabotage();
                    // The at-station flag must already be true when the hold ends. This branch
                    // does not set it.
                    var playerStatus = _playerRepairStationStatus.TryGetValue(player.PlayerId, out var status) && status;
                    if (currentSabotage != null && playerStatus)
                    {
                        var station = _lobby.GetRepairStation(activateStationMessage!.StationId);
                        if (station != null && station.Active)
                        {
                            var hasConflict = _repairStationConflicts.TryGetValue(player.PlayerId, out var conflictStation);
                            if (!hasConflict || conflictStation != activateStationMessage!.StationId)
                            {
                                await SendToAsync(player.ClientUuid, new Message
                                {
                                    Type = MessageTypes.ActivateRepairStation,
                                    PayloadJson = activateStationMessage!.PayloadJson
                                });
                            }
                        }
                    }
                };

                // Example: with the default RepairStationHoldMs of 1500, the callback runs about
                // 1.5 s later. The returned task is discarded and null is returned, so activation
                // causes no immediate broadcast.
                _ = Task.Delay(_config.RepairStationHoldMs).ContinueWith(t => repairCallback());
                return null;

            case MessageTypes.ActivateRepairStationAck:
                return null;

            case MessageTypes.CompleteRepair:
                var completeRepairMessage = message as CompleteRepairMessage;
                var currentSabotage = _lobby.GetCurrentSabotage();
                // Completion requires, in order: a matching active sabotage, an available station,
                // no conflict recorded for this player on this same station, and a true at-station
                // flag.
                if (currentSabotage == null || currentSabotage.SabotageId != completeRepairMessage!.SabotageId)
                    return RejectedDelta("No matching active sabotage", player);

                var repairStation = _lobby.GetRepairStation(completeRepairMessage!.StationId);
                if (repairStation == null || !repairStation.Active)
                    return RejectedDelta("Repair station not available", player);

                var hasConflict = _repairStationConflicts.TryGetValue(player.PlayerId, out var conflictStation);
                if (hasConflict && conflictStation == completeRepairMessage!.StationId)
                    return RejectedDelta("Simultaneous station repair not allowed", player);

                var playerStatus = _playerRepairStationStatus.TryGetValue(player.PlayerId, out var status) && status;
                if (!playerStatus)
                    return RejectedDelta("Player not at repair station", player);

                // Success closes the sabotage. The phase returns to Game, the action counter
                // resets, the sabotage is cleared, every active station is reset, and all
                // per-player bookkeeping is emptied. The ToList copies allow the dictionaries to
                // change while the loops run.
                _lobby.Phase = GamePhase.Game;
                currentSabotage.CurrentAction = 0;
                _lobby.ClearCurrentSabotage();
                _lobby.TouchLastActivity();

                foreach (var activeStation in _lobby.RepairStations .Where(s => s.Active).ToList())
                {
                    _lobby.ResetRepairStation(activeStation.StationId);
                }

                foreach (var playerRecord in _playerSabotages.ToList())
                {
                    _playerSabotages.Remove(playerRecord.Key);
                }
                foreach (var stationRecord in _playerRepairStationStatus.ToList())
                {
                    _playerRepairStationStatus.Remove(stationRecord.Key);
                }
                foreach (var conflictRecord in _repairStationConflicts.ToList())
                {
                    _repairStationConflicts.Remove(conflictRecord.Key);
                }

                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "SabotageEnded",
                    Timestamp = DateTime.UtcNow,
                    SabotageId = completeRepairMessage!.SabotageId,
                    PlayerId = player.PlayerId,
                    StationId = completeRepairMessage.StationId
                }, _cts.Token);

                // A snapshot is saved here. Because this branch returns a delta,
                // ProcessActionAsync saves another one before broadcasting.
                await _eventStore.SnapshotAsync(_lobby.LobbyId, new
                {
                    LobbyId = _lobby.LobbyId,
                    JoinCode = _lobby.JoinCode,
                    Players = _lobby.Players.Values.Select(p => new
                    {
                        p.PlayerId,
                        p.ClientUuid,
                        p.DisplayName,
                        p.Role,
                        p.Status,
                        p.IsOwner,
                        p.CompletedTasks
                    }).ToList(),
                    Settings = _lobby.Settings,
                    Phase = _lobby.Phase.ToString()
                }, _cts.Token);

                return new Delta
                {
                    DeltaType = "sabotage_fixed",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = player.PlayerId,
                    ActingPlayerName = player.DisplayName
                };

            // This case matches on the message's class, not its Type string. It comes after the
            // string cases, so an earlier case whose Type matches is taken first.
            case var _ when message is TriggerSabotageMessage trigger:
                var triggerPlayer = _lobby.GetPlayerByUuid(clientUuid);
                if (triggerPlayer == null)
                    return RejectedDelta("Player not found", player);

                // Only the lobby owner may trigger a sabotage, and only one can be active at a
                // time.
                if (!triggerPlayer.IsOwner)
                    return RejectedDelta("Only host can trigger sabotages", player);

                sabotage = _lobby.GetCurrentSabotage();
                if (sabotage != null)
                    return RejectedDelta("Another sabotage is already active", player);

                var lastCompletedSabotage = _lobby.GetLastCompletedSabotage();
                if (lastCompletedSabotage != null)
                {
                    // Cooldown example: with a 30,000 ms cooldown and a sabotage that ended 12,000
                    // ms ago, the request is refused with 18000 ms remaining.
                    var timeSinceLast = DateTime.UtcNow - lastCompletedSabotage.EndTime;
                    if (timeSinceLast.TotalMilliseconds < _config.SabotageCooldownMs)
                    {
                        var remainingCooldown = _config.SabotageCooldownMs - timeSinceLast.TotalMilliseconds;
                        return RejectedDelta($"Sabotage cooldown active ({remainingCooldown} ms remaining)", player);
                    }
                }

                // Fields the trigger leaves unset fall back to 5 actions for Meltdown and 3
                // otherwise, an interval of 1, and position (0, 0).
                sabotage = new Sabotage
                {
                    Type = trigger.SabotageType,
                    Location = trigger.Location ?? new Position(0, 0),
                    CurrentAction = 0,
                    ActionsRequired = trigger.ActionsRequired ?? (trigger.SabotageType == SabotageType.Meltdown ? 5 : 3),
                    Interval = trigger.Interval ?? 1,
                    Deadline = trigger.Deadline,
                    CooldownMs = _config.SabotageCooldownMs,
                    StartTime = DateTime.UtcNow,
                    SabotageGuid = Guid.NewGuid()
                };

                _lobby.SetCurrentSabotage(sabotage);
                _lobby.Phase = GamePhase.Sabotage;
                _lobby.TouchLastActivity();

                // Every repair station is activated for this sabotage.
                foreach (var stationId in _lobby.RepairStations .Select(s => s.StationId))
                {
                    _lobby.ActivateRepairStation(stationId);
                }

                // The background runner advances the sabotage. After a 100 ms pause, each action
                // waits Interval one-second delays, then under _stateSemaphore raises
                // CurrentAction and broadcasts. Example: 3 actions with interval 2 broadcast at
                // about 2, 4 and 6 s. The GUID captured at the start makes the runner stop once
                // the current sabotage is cleared or replaced.
                _ = Task.Run(async () =>
                {
                    var sabotageGuid = sabotage.SabotageGuid;
                    // Uses the same default as when the sabotage was built, so the count matches
                    // what clients are shown.
                    var actionsRequired = sabotage.ActionsRequired != null
                    ? sabotage.ActionsRequired
                    : (sabotage.Type == SabotageType.Meltdown ? 5 : 3);

                    await Task.Delay(100);

                    var currentSabotage = _lobby.GetCurrentSabotage();
                    if (currentSabotage == null || currentSabotage.SabotageGuid != sabotageGuid)
                        return;

                    for (var step = 0; step < actionsRequired; step++)
                    {
                        // Interval is read from the current sabotage on each pass. The GUID check
                        // after every one-second wait ends the runner once the sabotage is gone.
                        for (var i = 0; i < currentSabotage.Interval; i++)
                        {
                            await Task.Delay(1000);
                            currentSabotage = _lobby.GetCurrentSabotage();
                            if (currentSabotage == null || currentSabotage.SabotageGuid != sabotageGuid)
                                return;
                        }

                        // Lobby state changes only under the lock that the action loop holds too
                        await _stateSemaphore.WaitAsync();
                        try
                        {
                            // State is checked again after taking the lock, because the action
                            // loop may have cleared the sabotage while this task waited.
                            currentSabotage = _lobby.GetCurrentSabotage();
                            if (currentSabotage == null || currentSabotage.SabotageGuid != sabotageGuid)
                                return;

                            currentSabotage.CurrentAction = step + 1;
                            currentSabotage.StartTime = DateTime.UtcNow;

                            var delta = new Delta
                            {
                                DeltaType = "sabotage_start",
                                Lobby = BuildLobbyState(),
                                ActingPlayerId = "system",
                                ActingPlayerName = "System"
                            };
                            await BroadcastAsync(delta);

                            // Reaching the required count ends the sabotage: the end time is
                            // recorded, the phase becomes Meeting, the sabotage is cleared and
                            // every station is reset. The next lookup then finds no current
                            // sabotage, so the runner returns from inside the try and the finally
                            // releases the lock.
                            if (currentSabotage.CurrentAction >= actionsRequired)
                            {
                                currentSabotage.EndTime = DateTime.UtcNow;
                                _lobby.Phase = GamePhase.Meeting;
                                _lobby.ClearCurrentSabotage();
                                _lobby.ResetRepairStations();

                                currentSabotage = _lobby.GetCurrentSabotage();
                                if (currentSabotage == null || currentSabotage.SabotageGuid != sabotageGuid)
                                    return;
                            }
                        }
                        finally
                        {
                            _stateSemaphore.Release();
                        }
                    }

                    currentSabotage.EndTime = DateTime.UtcNow;
                });

                // The SabotageStarted event is written after the runner starts. The runner waits
                // at least a second before its first state change.
                await _eventStore.AppendAsync(_lobby.LobbyId, new
                {
                    EventType = "SabotageStarted",
                    Timestamp = DateTime.UtcNow,
                    SabotageId = sabotage.SabotageId,
                    SabotageType = sabotage.Type.ToString(),
                    TriggeredBy = triggerPlayer.PlayerId
                }, _cts.Token);

                return new Delta
                {
                    DeltaType = "sabotage_started",
                    Lobby = BuildLobbyState(),
                    ActingPlayerId = triggerPlayer.PlayerId,
                    ActingPlayerName = triggerPlayer.DisplayName
                };

            default:
                // Unrecognised types get a rejection delta, which is snapshotted and broadcast to
                // all connections like any other delta.
                return RejectedDelta($"Unknown message type: {message.Type}", player);
        }
    }

    private async Task BroadcastAsync(Delta delta)
    {
        // Sends run concurrently, one per connection, over a point-in-time view of the concurrent
        // dictionary. A failure on one connection is logged and does not stop the others.
        var tasks = _connections.Values.Select(async conn =>
        {
            try
            {
                // Clients receive only the lobby state, settings and phase. DeltaType and the
                // acting player are not part of the message.
                var deltaMsg = new LobbyUpdateMessage
                {
                    Lobby = delta.Lobby,
                    Settings = _lobby.Settings,
                    Phase = delta.Lobby?.Phase ?? _lobby.Phase.ToString()
                };
                await conn.SendAsync(deltaMsg);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Error broadcasting to {conn.ClientUuid}: {e}");
            }
        });

        await Task.WhenAll(tasks);
    }

    public async Task SendToAsync(string clientUuid, Message message)
    {
        // Unknown UUIDs are ignored, and send errors are logged rather than rethrown.
        if (_connections.TryGetValue(clientUuid, out var conn))
        {
            try
            {
                await conn.SendAsync(message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Error sending to {clientUuid}: {e}");
            }
        }
    }

    private LobbyState BuildLobbyState()
    {
        // Converts the lobby into view objects for clients. Each PlayerView repeats the current
        // sabotage's fields, and SabotageActionNumber is one-based: CurrentAction 0 of 3 shows as
        // action 1 of 3.
        return new LobbyState
        {
            LobbyId = _lobby.LobbyId,
            JoinCode = _lobby.JoinCode,
            Players = _lobby.Players.Values.Select(p => new PlayerView
            {
                PlayerId = p.PlayerId,
                DisplayName = p.DisplayName,
                Role = p.Role,
                Status = p.Status,
                IsOwner = p.IsOwner,
                CompletedTasks = p.CompletedTasks,
                SabotageType = _playerSabotages.TryGetValue(p.PlayerId, out var sabotageType) ? sabotageType : null,
                SabotageActionNumber = _lobby.GetCurrentSabotage() is var actionSab && actionSab != null ? actionSab.CurrentAction + 1 : null,
                SabotageActionsRequired = _lobby.GetCurrentSabotage() is var requiredSab && requiredSab != null ? requiredSab.ActionsRequired : null,
                SabotageDeadline = _lobby.GetCurrentSabotage() is var deadlineSab && deadlineSab != null ? deadlineSab.Deadline : null,
                AtRepairStation = _playerRepairStationStatus.TryGetValue(p.PlayerId, out var atStation) ? atStation : null,
                RepairStationConflict = _repairStationConflicts.TryGetValue(p.PlayerId, out var conflictStation) ? conflictStation : null
            }).ToList(),
            Settings = _lobby.Settings,
            Phase = _lobby.Phase.ToString(),
            Bodies = _lobby.Bodies.Select(b => new BodyView
            {
                BodyId = b.BodyId,
                VictimId = b.VictimId,
                Position = b.Position
            }).ToList(),
            Tasks = _lobby.Tasks.Select(t => new TaskView
            {
                TaskId = t.TaskId,
                Steps = t.Steps,
                Location = t.Location,
                Description = t.Description,
                Progress = t.Progress,
                AssignedPlayerDisplayName = t.AssignedPlayerDisplayName,
                CompletedByPlayerDisplayName = t.CompletedByPlayerDisplayName
            }).ToList(),
            CurrentMeeting = _lobby.CurrentMeeting != null ? new MeetingView
            {
                MeetingId = _lobby.CurrentMeeting.MeetingId,
                Type = _lobby.CurrentMeeting.Type,
                CallerDisplayName = _lobby.GetPlayerById(_lobby.CurrentMeeting.CallerId)?.DisplayName ?? "",
                ReportedBodyId = _lobby.CurrentMeeting.ReportedBodyId,
                Location = _lobby.CurrentMeeting.MeetingLocation,
                DiscussionEnds = _lobby.CurrentMeeting.DiscussionEnds,
                VotingEnds = _lobby.CurrentMeeting.VotingEnds,
                Phase = _lobby.CurrentMeeting.Phase.ToString()
            } : null,
            CurrentSabotage = _lobby.GetCurrentSabotage() is var sab && sab != null ? new SabotageView
            {
                SabotageId = sab.SabotageId,
                SabotageType = sab.Type.ToString(),
                Location = sab.Location,
                CurrentAction = sab.CurrentAction,
                ActionsRequired = sab.ActionsRequired,
                Interval = sab.Interval,
                Deadline = sab.Deadline,
                CooldownMs = sab.CooldownMs
            } : null,
            RepairStations = _lobby.RepairStations.Select(s => new RepairStationView
            {
                StationId = s.StationId,
                Location = s.Position,
                Active = s.Active
            }).ToList(),
            LastCompletedSabotage = _lobby.GetLastCompletedSabotage() is var last && last != null ? new SabotageView
            {
                SabotageId = last.SabotageId,
                SabotageType = last.Type.ToString(),
                Location = last.Location,
                CurrentAction = last.CurrentAction,
                ActionsRequired = last.ActionsRequired,
                Interval = last.Interval,
                Deadline = last.Deadline,
                CooldownMs = last.CooldownMs
            } : null
        };
    }

    public bool IsCommsBlocked()
    {
        var sabotage = _lobby.GetCurrentSabotage();
        // True only while the current sabotage is a CommsSabotage. With no sabotage, the
        // null-conditional makes the comparison false.
        return sabotage?.Type == SabotageType.CommsSabotage;
    }

    public Sabotage GetCurrentSabotage()
    {
        return _lobby.GetCurrentSabotage();
    }

    /// <summary>
    /// Builds an action_rejected delta with the current state and the acting player. Like any
    /// delta, it is snapshotted and broadcast to every connection.
    /// </summary>
    private Delta RejectedDelta(string reason, Player player) => new()
    {
        DeltaType = "action_rejected",
        Lobby = BuildLobbyState(),
        ActingPlayerId = player.PlayerId,
        ActingPlayerName = player.DisplayName
    };

    public void Dispose()
    {
        // Cancelling stops ReadAllAsync, and completing the writer makes later WriteAsync calls
        // throw ChannelClosedException. The loop then gets up to 5 s to finish before the
        // semaphores are disposed.
        _cts.Cancel();
        _actionChannel.Writer.TryComplete();
        try
        {
            // Wait rethrows a cancelled or faulted loop as an AggregateException, which is
            // absorbed here so disposal carries on.
            _processorTask.Wait(5000);
        }
        catch (AggregateException)
        {
        }
        _cts.Dispose();
        _snapshotSemaphore.Dispose();
        _stateSemaphore.Dispose();
    }
}

// Lobby actions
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
    /// <summary>
    /// ProcessActionAsync handles this action by writing the lobby archive. ArchiveAndCloseAsync
    /// sets MeetingId to "CLOSE".
    /// </summary>
    public required string MeetingId { get; set; }
}

internal class RepairCompleteAction : LobbyAction
{
    /// <summary>
    /// ProcessActionAsync turns this into a CompleteRepairMessage, with PlayerId placed in the
    /// message's ClientUuid field.
    /// </summary>
    public required string SabotageId { get; set; }
    public required string StationId { get; set; }
    public required string PlayerId { get; set; }
}

internal class SabotageMeltdownAction : LobbyAction
{
    /// <summary>
    /// Acted on only while SabotageId matches the lobby's current sabotage.
    /// </summary>
    public required string SabotageId { get; set; }
}

internal class SabotageExpireAction : LobbyAction
{
    /// <summary>
    /// Ignored unless SabotageId matches the current sabotage. A match clears the sabotage and all
    /// per-player repair bookkeeping.
    /// </summary>
    public required string SabotageId { get; set; }
}
