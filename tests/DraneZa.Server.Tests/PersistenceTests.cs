/*
 * Checks what the lobby writes under Config.DataPath and what Persistence reads back. Each lobby
 * event gets an increasing EventId in a wal_*.ndjson file, and snapshots record the LastEventId
 * they cover, taken either after SnapshotEvents events or once SnapshotIntervalMs has passed.
 * Reconnect over TestServer returns the latest snapshot plus the events after the client's
 * LastEventId. The cleanup test ages lobbies and join codes past short TTLs and checks that an
 * idle lobby's files move to the archive directory.
 */
namespace DraneZa.Server.Tests;

/// <summary>
/// The lobby's write-ahead log and snapshots, Reconnect, and the idle-lobby cleanup.
/// </summary>
public class PersistenceTests
{
    [Fact]
    public async Task Lobby_events_go_to_its_wal_with_snapshots_by_event_count_and_by_interval()
    {
        // The three joins reach SnapshotEvents = 3 exactly; the 2000 ms interval is tested
        // afterwards.
        using var harness = await new LobbyHarness(c => { c.SnapshotEvents = 3; c.SnapshotIntervalMs = 2000; }).WithPlayersAsync("a", "b", "c");
        var lobbyId = harness.Lobby.LobbyId;
        // Two Ping/Pong round trips through player a; files are read only after these, once the
        // lobby has handled what came before.
        async Task Settled()
        {
            for (var i = 0; i < 2; i++)
            {
                await harness.SendAsync("a", new Ping());
                await harness.WaitForAsync<Pong>("a");
            }
        }
        await Settled();

        var dir = Path.Combine(harness.Config.DataPath, "lobbies", lobbyId);
        Assert.Single(Directory.GetFiles(dir, "wal_*.ndjson"));
        // Creating the lobby and the two joins are events 1–3, all of type PlayerJoined.
        Assert.Equal(new long[] { 1, 2, 3 }, harness.Persistence.ReadWal(lobbyId).Select(e => e.EventId));
        Assert.All(harness.Persistence.ReadWal(lobbyId), e => Assert.Equal("PlayerJoined", e.EventType));
        var snapshot = harness.Persistence.LoadLatestSnapshot(lobbyId)!;
        // The third event reaches SnapshotEvents, so the snapshot covers all three players.
        Assert.Equal(3, snapshot.LastEventId);
        Assert.Equal(3, snapshot.Players.Count);

        // One more event is under SnapshotEvents; the interval takes the next snapshot
        await harness.JoinAsync("d");
        // Waits just past the 2000 ms interval, so the fourth event is snapshotted by time and not
        // by count.
        await Task.Delay(2100);
        await Settled();
        Assert.Equal(4, harness.Persistence.LoadLatestSnapshot(lobbyId)!.LastEventId);
        // ReadWal with 3 returns only the events after id 3.
        Assert.Equal(new long[] { 4 }, harness.Persistence.ReadWal(lobbyId, 3).Select(e => e.EventId));
    }

    [Fact]
    public async Task Reconnect_gets_the_snapshot_the_missed_events_and_the_lobby_messages_again()
    {
        // SnapshotEvents = 2: the owner's creation and bob's join (events 1 and 2) trigger a
        // snapshot, and carol's join becomes event 3.
        using var server = await TestServer.StartAsync(new ServerConfig { OverpassEnabled = false, SnapshotEvents = 2 });
        using var owner = await server.ConnectAsync("owner", "Owner");
        await owner.SendAsync(new CreateLobby());
        var created = await owner.WaitForAsync<CreateLobbyResponse>();
        // bob's connection is disposed when this block ends.
        using (var bob = await server.ConnectAsync("bob", "Bob"))
        {
            await bob.SendAsync(new JoinLobby { JoinCode = created.JoinCode! });
            await bob.WaitForAsync<JoinLobbyResponse>();
        }
        // Polls server output for up to 100 × 50 ms = 5 s for bob's disconnect log line, so carol
        // joins only after the disconnect is handled.
        for (var i = 0; i < 100 && !server.Output.Contains("Klient bob odpojen"); i++)
            await Task.Delay(50);
        using var carol = await server.ConnectAsync("carol", "Carol");
        await carol.SendAsync(new JoinLobby { JoinCode = created.JoinCode! });
        await carol.WaitForAsync<JoinLobbyResponse>();

        using var back = await server.ConnectAsync("bob", "Bob");
        await back.SendAsync(new Reconnect { LobbyId = created.LobbyId!, LastEventId = 2 });
        var response = await back.WaitForAsync<ReconnectResponse>();
        Assert.True(response.Success, response.Error);
        Assert.Equal(2, response.Snapshot!.LastEventId);
        // bob is still listed despite disconnecting, and carol is missing because she joined after
        // the snapshot.
        Assert.Equal(new[] { "owner", "bob" }, response.Snapshot.Players.Select(p => p.ClientUuid));
        // carol's join is the single missed event.
        Assert.Equal(3, Assert.Single(response.MissedEvents).EventId);

        await owner.SendAsync(new StartGame());
        // After reconnecting, bob receives the lobby's broadcasts again.
        await back.WaitForEventAsync("GameStarting");
    }

    [Fact]
    public async Task Reconnect_to_an_unknown_lobby_fails_and_from_past_the_last_event_misses_nothing()
    {
        using var server = await TestServer.StartAsync();
        using var owner = await server.ConnectAsync("owner", "Owner");
        await owner.SendAsync(new CreateLobby());
        var created = await owner.WaitForAsync<CreateLobbyResponse>();

        await owner.SendAsync(new Reconnect { LobbyId = "no-such-lobby" });
        Assert.False((await owner.WaitForAsync<ReconnectResponse>()).Success);

        // LastEventId 99 is past every event, so nothing counts as missed.
        await owner.SendAsync(new Reconnect { LobbyId = created.LobbyId!, LastEventId = 99 });
        var response = await owner.WaitForAsync<ReconnectResponse>();
        Assert.True(response.Success);
        Assert.Empty(response.MissedEvents);
    }

    [Fact]
    public async Task Cleanup_archives_and_removes_idle_lobbies_and_join_codes_expire()
    {
        // Both TTLs are 300 ms, and the test waits 400 ms before checking.
        using var harness = await new LobbyHarness(c => { c.IdleLobbyTtlMs = 300; c.JoinCodeTtlMs = 300; }).WithPlayersAsync("owner");
        var idleId = harness.Lobby.LobbyId;
        var (busy, busyCode, _) = await harness.Manager.CreateLobbyAsync("other", "Other", new CreateLobby());
        await Task.Delay(400);

        // The owner's join code is now too old.
        Assert.Equal("Join code vypršel", (await harness.JoinAsync("late")).Error);
        // A Ping marks the second lobby as active, while the first one stays untouched.
        await busy!.HandleMessageAsync("other", new Ping());
        await harness.Manager.CleanupIdleLobbiesAsync();

        Assert.Null(harness.Manager.GetLobby(idleId));
        Assert.Same(busy, harness.Manager.GetLobby(busy.LobbyId));
        // The busy lobby's code is also older than the TTL; after cleanup it is reported as
        // unknown instead of expired.
        Assert.Equal("Neplatný join code", (await harness.Manager.JoinLobbyAsync("ip", "late", "Late", busyCode!, null)).Error);
        Assert.False(Directory.Exists(Path.Combine(harness.Config.DataPath, "lobbies", idleId)));
        var archived = Assert.Single(Directory.GetDirectories(Path.Combine(harness.Config.DataPath, "archive")));
        // The archive directory's name starts with the lobby id.
        Assert.StartsWith(idleId, Path.GetFileName(archived));
        Assert.Single(Directory.GetFiles(archived, "wal_*.ndjson"));
        Assert.Single(Directory.GetFiles(archived, "snapshot_*.json"));
    }
}
