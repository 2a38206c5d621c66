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
}
