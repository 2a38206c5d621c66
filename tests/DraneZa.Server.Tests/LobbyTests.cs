/*
 * Drives lobby rules through LobbyHarness: players are added with WithPlayersAsync, messages go in
 * through SendAsync or SendForAckAsync, and each test then waits for the events or Acks a player
 * receives, or reads Lobby state directly. Every test builds its own harness, can adjust
 * ServerConfig through the constructor callback, and disposes the harness with using. An awaited
 * Ack means the lobby has handled the messages sent before it, so tests can check state right
 * after one. The tests cover join refusals, kicks and host handover, starting and loading, a
 * kill-to-vote round, anti-cheat, the emergency button and a crew task win.
 */
namespace DraneZa.Server.Tests;

/// <summary>
/// Lobby and game jobs through LobbyManager and LobbyActor, as Program joins them.
/// </summary>
public class LobbyTests
{
    /// <summary>
    /// Reference point for the positions tests build, as offsets in degrees; the emergency test
    /// moves p1 0.0003 degrees north of it to get out of reach of the button, while p2, never
    /// moved, can still call a meeting.
    /// </summary>
    private static readonly Position Center = new(50.0, 14.0);

    [Fact]
    public async Task Join_is_refused_for_wrong_code_password_full_lobby_and_running_game()
    {
        // With a limit of two, the owner plus one joiner fill the lobby, so the third join below
        // is refused as full.
        using var harness = new LobbyHarness(c => c.MaxPlayersPerLobby = 2);
        // The third element of the result is discarded; code is the join code used for the checks
        // below.
        var (lobby, code, _) = await harness.Manager.CreateLobbyAsync("owner", "Owner", new CreateLobby { Password = "secret" });

        // The password is correct here, so the refusal comes from the unknown code alone.
        Assert.Equal("Neplatný join code", (await harness.Manager.JoinLobbyAsync("ip", "p2", "P2", "ZZZZZZ", "secret")).Error);
        Assert.Equal("Špatné heslo", (await harness.Manager.JoinLobbyAsync("ip", "p2", "P2", code!, "wrong")).Error);
        // The lower-cased code still returns the same lobby instance, so the code lookup ignores
        // case.
        Assert.Same(lobby, (await harness.Manager.JoinLobbyAsync("ip", "p2", "P2", code!.ToLowerInvariant(), "secret")).Lobby);
        // The same valid code and password, refused only because p2 has taken the second place.
        Assert.Equal("Lobby je plné", (await harness.Manager.JoinLobbyAsync("ip", "p3", "P3", code, "secret")).Error);

        // A second harness with two players, because a lone owner cannot start a game.
        using var running = await new LobbyHarness().WithPlayersAsync("a", "b");
        await running.StartGameAsync();
        Assert.Equal("Hra již probíhá", (await running.JoinAsync("late")).Error);
    }

    [Fact]
    public async Task Kick_by_owner_only_and_leaving_owner_hands_the_lobby_on()
    {
        // Join order is owner, zed, amy, bob, and that order decides who gets the lobby when the
        // owner leaves.
        using var harness = await new LobbyHarness().WithPlayersAsync("owner", "zed", "amy", "bob");

        // zed is not the owner, so the kick is refused in the Ack.
        var refused = await harness.SendForAckAsync("zed", new KickPlayer { TargetClientUuid = "amy" });
        Assert.False(refused.Success);

        await harness.SendForAckAsync("owner", new KickPlayer { TargetClientUuid = "bob" });
        // Other members see the kick as a PlayerLeft event that names bob.
        var left = await harness.WaitForEventAsync("zed", "PlayerLeft");
        Assert.Equal("bob", ((PlayerLeftPayload)left.Payload!).ClientUuid);

        // The player who joined first after the owner takes the lobby over
        await harness.SendAsync("owner", new LeaveLobby());
        var changed = await harness.WaitForEventAsync("amy", "HostChanged");
        // zed, not the alphabetically earlier amy, because zed joined before her.
        Assert.Equal("zed", ((HostChangedPayload)changed.Payload!).NewHostId);
        var state = harness.Lobby.GetLobbyState();
        // Order() makes the check independent of the order in which Players is listed.
        Assert.Equal(new[] { "amy", "zed" }, state.Players.Select(p => p.ClientUuid).Order());
        Assert.Equal("zed", state.OwnerId);
    }

    [Fact]
    public async Task Start_by_owner_loads_the_map_then_assigns_roles_and_tasks()
    {
        using var harness = await new LobbyHarness().WithPlayersAsync("owner", "other");

        // A StartGame from a player who is not the owner is refused.
        Assert.False((await harness.SendForAckAsync("other", new StartGame())).Success);
        // StartGameAsync returns each player's role payload, keyed by player id.
        var roles = await harness.StartGameAsync();

        // With two players there is exactly one impostor and one crew member, and with no
        // TaskCount set the crew member gets five tasks.
        Assert.Equal(1, roles.Values.Count(r => r.Role == PlayerRole.Impostor));
        var crew = roles.Values.Single(r => r.Role == PlayerRole.Crew);
        Assert.Equal(5, crew.Tasks.Count);
        Assert.Equal(GamePhase.Playing, harness.Lobby.Phase);
    }

    [Fact]
    public async Task Players_leaving_during_loading_no_longer_count_towards_the_map_confirmations()
    {
        // The game moves from Loading to Playing only when every player still in the lobby has
        // sent MapDataReceived.
        using var harness = await new LobbyHarness().WithPlayersAsync("owner", "b", "c", "d");
        Assert.True((await harness.SendForAckAsync("owner", new StartGame())).Success);
        await harness.SendForAckAsync("owner", new MapDataReceived());
        await harness.SendForAckAsync("c", new MapDataReceived());
        // c confirms and then leaves, so its confirmation must stop counting.
        await harness.Lobby.RemovePlayerAsync("c", "left");

        await harness.SendForAckAsync("b", new MapDataReceived());
        // owner and b have confirmed but d has not, so the lobby stays in Loading.
        Assert.Equal(GamePhase.Loading, harness.Lobby.Phase);

        // Only confirmed players remain after d leaves, so removing d must itself trigger role
        // assignment.
        await harness.Lobby.RemovePlayerAsync("d", "left");
        await harness.WaitForEventAsync("owner", "RoleAssigned");
        Assert.Equal(GamePhase.Playing, harness.Lobby.Phase);
    }

    [Fact]
    public async Task Start_alone_is_refused()
    {
        using var harness = await new LobbyHarness().WithPlayersAsync("owner");
        var ack = await harness.SendForAckAsync("owner", new StartGame());
        Assert.False(ack.Success);
        Assert.Equal(GamePhase.Lobby, harness.Lobby.Phase);
    }

    [Fact]
    public async Task Kill_report_meeting_and_vote_eject_the_impostor()
    {
        // The vote below is not tied (four for the impostor, one skip), so the ejection follows
        // the majority.
        using var harness = await new LobbyHarness(c => c.DefaultTiePolicy = TiePolicy.NoEject)
            .WithPlayersAsync("p1", "p2", "p3", "p4", "p5", "p6");
        var roles = await harness.StartGameAsync();
        var impostor = roles.Single(r => r.Value.Role == PlayerRole.Impostor).Key;
        var crew = roles.Keys.Where(p => p != impostor).ToList();

        var ack = await harness.SendForAckAsync(impostor, new KillAttempt { TargetClientUuid = crew[0] });
        // If the kill is refused, ack.Error is shown as the failure message.
        Assert.True(ack.Success, ack.Error);
        // The BodyId taken from PlayerKilled is what the report below refers to.
        var killed = (PlayerKilledPayload)(await harness.WaitForEventAsync(crew[1], "PlayerKilled")).Payload!;
        Assert.Equal(crew[0], killed.VictimId);

        Assert.True((await harness.SendForAckAsync(crew[1], new ReportBody { BodyId = killed.BodyId })).Success);
        var meeting = (MeetingStartedPayload)(await harness.WaitForEventAsync(crew[2], "MeetingStarted")).Payload!;
        // The test also waits for PlayerArrivedAtMeeting before it times the votes.
        await harness.WaitForEventAsync(crew[2], "PlayerArrivedAtMeeting");

        // Sleeps until 100 ms after DiscussionEndTime, so the votes are cast after discussion has
        // ended.
        await Task.Delay(meeting.DiscussionEndTime!.Value - DateTime.UtcNow + TimeSpan.FromMilliseconds(100));
        // crew[0] is dead, so Skip(1) leaves the four living crew members, and each one votes for
        // the impostor.
        foreach (var voter in crew.Skip(1))
            Assert.True((await harness.SendForAckAsync(voter, new CastVote { TargetClientUuid = impostor })).Success);
        // A vote for "SKIP" is counted under the key "__SKIP__" in VoteCounts.
        Assert.True((await harness.SendForAckAsync(impostor, new CastVote { TargetClientUuid = "SKIP" })).Success);

        var closed = (VotingClosedPayload)(await harness.WaitForEventAsync(crew[1], "VotingClosed")).Payload!;
        Assert.Equal(impostor, closed.EjectedPlayerId);
        Assert.Equal(4, closed.VoteCounts[impostor]);
        Assert.Equal(1, closed.VoteCounts["__SKIP__"]);
        // Ejecting the only impostor ends the game as a Crew win.
        var ended = (GameEndedPayload)(await harness.WaitForEventAsync(crew[1], "GameEnded")).Payload!;
        Assert.Equal("Crew", ended.WinningFaction);
    }

    [Fact]
    public async Task Anti_cheat_restricts_then_removes_a_teleporting_player_but_not_a_walking_one()
    {
        // One task per crew member, so Assert.Single below can take the walker's task.
        using var harness = await new LobbyHarness(c => c.DefaultTaskCount = 1).WithPlayersAsync("p1", "p2", "p3", "p4");
        var roles = await harness.StartGameAsync();
        var crew = roles.Where(r => r.Value.Role == PlayerRole.Crew).Select(r => r.Key).ToList();
        // Four players give three crew members, of which two are used.
        var (walker, teleporter) = (crew[0], crew[1]);
        var task = Assert.Single(roles[walker].Tasks);

        // Each round the teleporter jumps 111 m and the walker steps a fifth of the way to its task;
        // the walker's Ack follows the teleporter's move, as the lobby takes messages in order
        async Task RoundAsync(int round)
        {
            // round % 2 alternates between Center and 0.001 degrees north, so every round is a
            // jump back or forth.
            await harness.SendAsync(teleporter, new UpdatePosition { Position = new Position(Center.Lat + (round % 2) * 0.001, Center.Lon) });
            // step = Center + (task − Center) × round / 5, so round 1 is a fifth of the way and
            // round 5 lands exactly on the task.
            var step = new Position(Center.Lat + (task.Location.Lat - Center.Lat) * round / 5, Center.Lon + (task.Location.Lon - Center.Lon) * round / 5);
            await harness.SendForAckAsync(walker, new UpdatePosition { Position = step });
            // Rounds are spaced 200 ms apart.
            await Task.Delay(200);
        }
        for (var round = 1; round <= 3; round++) await RoundAsync(round);
        // After three rounds the teleporter is still in the game, but its TaskComplete is refused
        // with the blocked-action error.
        Assert.Equal("Akce blokována", (await harness.SendForAckAsync(teleporter, new TaskComplete { TaskId = roles[teleporter].Tasks[0].TaskId })).Error);

        for (var round = 4; round <= 5; round++) await RoundAsync(round);
        // Two more rounds get the teleporter removed, and the others see a PlayerLeft with the
        // anti-cheat reason.
        var left = (PlayerLeftPayload)(await harness.WaitForEventAsync(walker, "PlayerLeft")).Payload!;
        Assert.Equal((teleporter, "Anti-cheat kick"), (left.ClientUuid, left.Reason));
        // After round 5 the walker stands on its task, and its steady steps never flagged it, so
        // the task completes.
        var ack = await harness.SendForAckAsync(walker, new TaskComplete { TaskId = task.TaskId });
        Assert.True(ack.Success, ack.Error);
    }

    [Fact]
    public async Task Emergency_meeting_only_at_the_button()
    {
        using var harness = await new LobbyHarness().WithPlayersAsync("p1", "p2", "p3");
        await harness.StartGameAsync();

        // 0.0003 degrees north of Center takes p1 out of reach of the button.
        await harness.MoveAsync("p1", new Position(Center.Lat + 0.0003, Center.Lon));
        Assert.False((await harness.SendForAckAsync("p1", new CallEmergencyMeeting())).Success);
        // p2 is still where the game started it, so its call is accepted.
        Assert.True((await harness.SendForAckAsync("p2", new CallEmergencyMeeting())).Success);
        var meeting = (MeetingStartedPayload)(await harness.WaitForEventAsync("p3", "MeetingStarted")).Payload!;
        Assert.Equal(MeetingType.Emergency, meeting.Type);
        Assert.Equal(GamePhase.Meeting, harness.Lobby.Phase);
    }

    [Fact]
    public async Task Crew_finishing_all_tasks_wins_then_owner_returns_to_lobby()
    {
        using var harness = await new LobbyHarness(c => c.DefaultTaskCount = 1).WithPlayersAsync("owner", "other", "third", "fourth");
        var roles = await harness.StartGameAsync();
        var crew = roles.Where(r => r.Value.Role == PlayerRole.Crew).ToList();
        var impostor = roles.Single(r => r.Value.Role == PlayerRole.Impostor).Key;

        // A task id that is not in the player's own list is refused.
        Assert.False((await harness.SendForAckAsync(crew[0].Key, new TaskComplete { TaskId = "not-mine" })).Success);
        foreach (var (player, payload) in crew)
        {
            var task = Assert.Single(payload.Tasks);
            // Each player is moved onto its task before it reports the task complete.
            await harness.MoveAsync(player, task.Location);
            Assert.True((await harness.SendForAckAsync(player, new TaskComplete { TaskId = task.TaskId })).Success);
            // Waiting for the impostor to see each TaskCompleted keeps every completion handled
            // before the next one is sent.
            await harness.WaitForEventAsync(impostor, "TaskCompleted");
        }
        var ended = (GameEndedPayload)(await harness.WaitForEventAsync(impostor, "GameEnded")).Payload!;
        Assert.Equal("Crew", ended.WinningFaction);

        // Only the owner can take the lobby back from the ended game.
        Assert.False((await harness.SendForAckAsync("other", new ReturnToLobby())).Success);
        Assert.True((await harness.SendForAckAsync("owner", new ReturnToLobby())).Success);
        Assert.Equal(GamePhase.Lobby, harness.Lobby.Phase);

        // The ClientTime echoed in Pong shows that other is still served by the lobby after the
        // return.
        await harness.SendAsync("other", new Ping { ClientTime = 42 });
        Assert.Equal(42, (await harness.WaitForAsync<Pong>("other")).ClientTime);
    }
}
