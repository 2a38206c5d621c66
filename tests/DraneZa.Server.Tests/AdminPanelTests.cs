/*
 * Drives the admin HTTP API of a freshly started TestServer. Login creates a session that the test
 * server's Http client keeps across later requests, and logout ends it. The kick and broadcast
 * tests first set up a lobby over TCP clients and then watch for the GameEvent that each admin
 * action causes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DraneZa.Server;

namespace DraneZa.Server.Tests;

/// <summary>
/// The admin panel on the HTTP port: login, session, kick and broadcast.
/// </summary>
public class AdminPanelTests
{
    /// <summary>
    /// Posts a JSON body {"password": …} to the login endpoint.
    /// </summary>
    private static async Task<HttpResponseMessage> LoginAsync(TestServer server, string password) =>
        await server.Http.PostAsJsonAsync("admin/login", new { password });

    [Fact]
    public async Task Only_the_right_password_opens_a_session_until_logout()
    {
        using var server = await TestServer.StartAsync();

        // Before any login, both status and lobbies return 401, and a wrong password also gives no
        // session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.GetAsync("admin/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync(server, "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.GetAsync("admin/api/lobbies")).StatusCode);

        // "admin123" is the password this TestServer accepts.
        Assert.Equal(HttpStatusCode.OK, (await LoginAsync(server, "admin123")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Http.GetAsync("admin/api/status")).StatusCode);

        // Logout is a GET, and the same client is refused afterwards.
        await server.Http.GetAsync("admin/api/logout");
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.GetAsync("admin/api/status")).StatusCode);
    }

    [Fact]
    public async Task Kicked_player_is_removed_from_the_lobby()
    {
        using var server = await TestServer.StartAsync();
        using var owner = await server.ConnectAsync("owner-uuid", "Owner");
        await owner.SendAsync(new CreateLobby());
        var lobby = await owner.WaitForAsync<CreateLobbyResponse>();
        using var other = await server.ConnectAsync("other-uuid", "Other");
        await other.SendAsync(new JoinLobby { JoinCode = lobby.JoinCode! });
        await other.WaitForAsync<JoinLobbyResponse>(r => r.Success);
        await LoginAsync(server, "admin123");

        // Players are kicked by their client uuid, not by display name.
        var kick = await server.Http.PostAsJsonAsync("admin/api/kick", new { playerId = "other-uuid", reason = "test" });

        Assert.Equal(HttpStatusCode.OK, kick.StatusCode);
        // The remaining owner learns of the kick through a PlayerLeft event carrying the kicked
        // uuid.
        var left = await owner.WaitForEventAsync("PlayerLeft");
        Assert.Equal("other-uuid", ((JsonElement)left.Payload!).GetProperty("clientUuid").GetString());
        var players = await server.Http.GetFromJsonAsync<JsonElement>("admin/api/players");
        // After the kick, only the owner appears in the admin player list.
        Assert.Equal(["owner-uuid"], players.GetProperty("players").EnumerateArray().Select(p => p.GetProperty("playerId").GetString()));
    }

    [Fact]
    public async Task Broadcast_reaches_the_players_of_one_lobby_or_of_all()
    {
        using var server = await TestServer.StartAsync();
        using var owner = await server.ConnectAsync("owner-uuid", "Owner");
        await owner.SendAsync(new CreateLobby());
        var lobby = await owner.WaitForAsync<CreateLobbyResponse>();
        await LoginAsync(server, "admin123");

        // A null lobbyId sends the message to every lobby, so the owner receives both messages.
        foreach (var (lobbyId, message) in new[] { (lobby.LobbyId, "to one lobby"), (null, "to all lobbies") })
        {
            await server.Http.PostAsJsonAsync("admin/api/broadcast", new { lobbyId, message });
            var evt = await owner.WaitForEventAsync("SystemMessage");
            Assert.Equal(message, ((JsonElement)evt.Payload!).GetProperty("message").GetString());
        }
    }
}
