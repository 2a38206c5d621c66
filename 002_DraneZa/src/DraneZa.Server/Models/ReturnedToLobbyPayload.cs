/*
 * Holds one optional message for players, which defaults to a game-ended text unless it is set.
 */
namespace DraneZa.Server;

public class ReturnedToLobbyPayload
{
    public string? Message { get; set; } = "Game ended. Returning to lobby.";
}
