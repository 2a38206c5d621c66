namespace DraneZa.Server;

/// <summary>
/// Základní třída pro akce v lobby
/// </summary>
abstract class LobbyAction
{
    public TaskCompletionSource? Completion { get; set; }
}

/// <summary>
/// Akce: Přidání hráče
/// </summary>
class AddPlayerAction : LobbyAction
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public bool IsOwner { get; set; }
}

/// <summary>
/// Akce: Odebrání hráče
/// </summary>
class RemovePlayerAction : LobbyAction
{
    public required string ClientUuid { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// Akce: Zpracování zprávy od hráče
/// </summary>
class HandleMessageAction : LobbyAction
{
    public required string ClientUuid { get; set; }
    public required Message Message { get; set; }
}

/// <summary>
/// Akce: Uzavření meetingu (timeout)
/// </summary>
class CloseMeetingAction : LobbyAction
{
    public required string MeetingId { get; set; }
}

/// <summary>
/// Akce: Kontrola, zda všichni hráči dorazili na meeting
/// </summary>
class CheckMeetingArrivalAction : LobbyAction
{
    public required string MeetingId { get; set; }
}

/// <summary>
/// Akce: Dokončení opravy sabotáže
/// </summary>
class RepairCompleteAction : LobbyAction
{
    public required string SabotageId { get; set; }
    public required string StationId { get; set; }
    public required string PlayerId { get; set; }
}

/// <summary>
/// Akce: Expirace sabotáže (timeout)
/// </summary>
class SabotageMeltdownAction : LobbyAction
{
    public required string SabotageId { get; set; }
}

class SabotageExpireAction : LobbyAction
{
    public required string SabotageId { get; set; }
}
