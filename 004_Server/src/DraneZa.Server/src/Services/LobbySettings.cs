namespace DraneZa.Server;

/// <summary>
/// Nastavení lobby
/// </summary>
public class LobbySettings
{
    public required string LobbyId { get; set; }
    public required string JoinCode { get; set; }
    public string? Password { get; set; }
    
    /// <summary>
    /// Střed herní oblasti
    /// </summary>
    public Position PlayAreaCenter { get; set; }
    public double PlayAreaRadius { get; set; } // metry
    
    /// <summary>
    /// Počet imposterů
    /// </summary>
    public int ImpostorCount { get; set; }
    
    /// <summary>
    /// Počet úkolů na hráče
    /// </summary>
    public int TaskCount { get; set; }
    
    /// <summary>
    /// Politika pro remízu při hlasování
    /// </summary>
    public TiePolicy TiePolicy { get; set; }
    
    /// <summary>
    /// Cooldown mezi emergency meetingy (ms)
    /// </summary>
    public int EmergencyMeetingCooldownMs { get; set; }
    
    /// <summary>
    /// Max počet emergency meetingů na hráče
    /// </summary>
    public int MaxEmergencyMeetingsPerPlayer { get; set; }
    
    /// <summary>
    /// Povolit připojení při probíhající hře?
    /// </summary>
    public bool AllowJoinInProgress { get; set; }
    
    /// <summary>
    /// Aktuální emergency meeting místo
    /// </summary>
    public Position EmergencyMeetingLocation { get; set; }
    
    /// <summary>
    /// Dodatečná data mapy z Overpass (pokud je povoleno)
    /// </summary>
    public MapData? MapData { get; set; }
    
    /// <summary>
    /// Mapa ve formátu pro playing area
    /// </summary>
    public MapDataPayload? MapDataPayload { get; set; }
    
    /// <summary>
    /// Overpass používá pro získání mapy dat?
    /// </summary>
    public bool OverpassEnabled { get; set; }
}
