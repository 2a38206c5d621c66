// ============================================================================
// Server/Game/GameState.cs
// Herní výčtové typy - fáze, role, stavy, mapa
// ============================================================================

namespace DraneZa.Server;

/// <summary>
/// Fáze hry
/// </summary>
public enum GamePhase
{
    Lobby = 0,
    Loading = 1,
    Playing = 2,
    Meeting = 3,
    Voting = 4,
    Ended = 5
}

/// <summary>
/// Typ oblasti na mapě
/// </summary>
public enum MapAreaType
{
    Park = 0,
    Playground = 1,
    Garden = 2,
    Water = 3,
    Other = 4
}

/// <summary>
/// Kategorie bodu zájmu na mapě
/// </summary>
public enum MapPOIType
{
    FoodDrink = 0,
    Finance = 1,
    Health = 2,
    Education = 3,
    Transport = 4,
    Shop = 5,
    Amenity = 6,
    Other = 7
}

/// <summary>
/// Typ cesty na mapě
/// </summary>
public enum PathType
{
    Footway = 0,
    Steps = 1,
    Cycleway = 2,
    Residential = 3,
    Service = 4,
    Road = 5,
    Track = 6,
    Other = 7
}

/// <summary>
/// Role hráče ve hře
/// </summary>
public enum PlayerRole
{
    Crew = 0,
    Impostor = 1
}

/// <summary>
/// Stav hráče (živý/mrtvý)
/// </summary>
public enum PlayerState
{
    Alive = 0,
    Dead = 1
}

/// <summary>
/// Typ úkolu
/// </summary>
public enum TaskType
{
    Instant = 0
}
