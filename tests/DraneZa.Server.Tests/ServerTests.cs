/*
 * Runs the real server through TestServer and talks to it over TCP with GameClient connections,
 * each opened by ConnectAsync with a client UUID and a name. Tests send messages and wait for
 * typed responses or events. They check lobby creation, a join with an unknown code, and how often
 * position broadcasts reach a client.
 */
using DraneZa.Server;

namespace DraneZa.Server.Tests;

/// <summary>
/// The running server: handshake and lobbies over TCP.
/// </summary>
public class ServerTests
{
    [Fact]
    public async Task Client_completes_handshake_and_creates_a_lobby()
    {
        using var server = await TestServer.StartAsync();
        using var client = await server.ConnectAsync("owner-uuid", "Owner");

        await client.SendAsync(new CreateLobby { ClientSeq = 1 });
        var response = await client.WaitForAsync<CreateLobbyResponse>();

        Assert.True(response.Success);
        // The join code is six characters drawn from 2–9 and A–Z.
        Assert.Matches("^[2-9A-Z]{6}$", response.JoinCode);
        Assert.Equal(response.LobbyId, response.LobbyState!.LobbyId);
        Assert.Equal("owner-uuid", response.LobbyState.OwnerId);
    }

    [Fact]
    public async Task Join_with_a_wrong_code_is_refused()
    {
        using var server = await TestServer.StartAsync();
        using var owner = await server.ConnectAsync("owner-uuid", "Owner");
        await owner.SendAsync(new CreateLobby());
        await owner.WaitForAsync<CreateLobbyResponse>();

        using var other = await server.ConnectAsync("other-uuid", "Other");
        await other.SendAsync(new JoinLobby { JoinCode = "ZZZZZZ" });
        var response = await other.WaitForAsync<JoinLobbyResponse>();

        Assert.False(response.Success);
        Assert.False(string.IsNullOrEmpty(response.Error));
    }

    [Fact]
    public async Task Positions_reach_the_others_once_per_tick()
    {
        // A 500 ms broadcast rate gives six ticks in the 3 s counting window below.
        using var server = await TestServer.StartAsync(new ServerConfig { OverpassEnabled = false, PositionBroadcastRateMs = 500 });
        var clients = new List<GameClient.GameConnection>();
        try
        {
            foreach (var name in new[] { "p1", "p2", "p3" })
                clients.Add(await server.ConnectAsync(name, name));
            await clients[0].SendAsync(new CreateLobby());
            var code = (await clients[0].WaitForAsync<CreateLobbyResponse>()).JoinCode!;
            foreach (var client in clients.Skip(1))
            {
                await client.SendAsync(new JoinLobby { JoinCode = code });
                Assert.True((await client.WaitForAsync<JoinLobbyResponse>()).Success);
            }
            await clients[0].SendAsync(new StartGame());
            foreach (var client in clients)
            {
                await client.WaitForEventAsync("MapDataReady");
                await client.SendAsync(new MapDataReceived());
            }
            // RoleAssigned shows the game is running before positions are sent.
            await clients[1].WaitForEventAsync("RoleAssigned");

            var moved = new Position(50.00005, 14.0);
            await clients[1].SendAsync(new UpdatePosition { Position = moved });
            // Waits for the first broadcast that carries p2's new position, so counting starts
            // once positions are flowing.
            await clients[0].WaitForAsync<PositionBroadcast>(b => b.Players.Any(p => p.ClientUuid == "p2" && p.Position == moved));

            var count = 0;
            var until = DateTime.UtcNow.AddSeconds(3);
            while (DateTime.UtcNow < until)
            {
                // The timeout is the time left in the window plus 1 ms; a timeout throws
                // OperationCanceledException, which is ignored, and the loop ends at the deadline.
                try { await clients[0].WaitForAsync<PositionBroadcast>(timeoutMs: (int)(until - DateTime.UtcNow).TotalMilliseconds + 1); count++; }
                catch (OperationCanceledException) { }
            }
            Assert.InRange(count, 2, 7); // 6 ticks; a copy for every client in the lobby would be 18
        }
        finally
        {
            // Disposes every connection even if an assertion fails.
            clients.ForEach(c => c.Dispose());
        }
    }
}
