/*
 * Per-lobby settings filled once by LobbyManager.CreateLobbyAsync and read by the actor. LobbyId
 * and JoinCode are required, and both Position properties hold null until they are assigned.
 */
namespace DraneZa.Server;

public class LobbySettings
{
    public required string LobbyId { get; set; }
    public required string JoinCode { get; set; }
    /// <summary>
    /// When this is null or empty, JoinLobbyAsync skips the password check.
    /// </summary>
    public string? Password { get; set; }
    public Position PlayAreaCenter { get; set; } = null!;
    public double PlayAreaRadius { get; set; }
    public int ImpostorCount { get; set; }
    public int TaskCount { get; set; }
    public TiePolicy TiePolicy { get; set; }
    public int EmergencyMeetingCooldownMs { get; set; }
    public int MaxEmergencyMeetingsPerPlayer { get; set; }
    public bool AllowJoinInProgress { get; set; }
    public Position EmergencyMeetingLocation { get; set; } = null!;
}
