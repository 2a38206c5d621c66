namespace DraneZa.Server;

/// <summary>
/// Game phases/states
/// </summary>
public enum GamePhase
{
    Lobby,
    Loading,
    Playing,
    Meeting,
    Voting,
    Ended
}

/// <summary>
/// Player roles in a round.
/// </summary>
public enum PlayerRole
{
    Crew,
    Impostor
}

/// <summary>
/// Player lifecycle state.
/// </summary>
public enum PlayerState
{
    Alive,
    Dead
}

/// <summary>
/// Meeting types.
/// </summary>
public enum MeetingType
{
    BodyReport,
    Emergency
}

public enum TiePolicy
{
    NoEject,
    Random,
    EjectLowestId
}

/// <summary>
/// Task types.
/// </summary>
public enum TaskType
{
    Instant
}

/// <summary>
/// Sabotage types.
/// </summary>
public enum SabotageType
{
    CommsBlackout,
    CriticalMeltdown
}

/// <summary>
/// Sabotage state.
/// </summary>
public enum SabotageState
{
    Inactive,
    Active,
    Repaired
}

public enum CheatViolationType
{
    SpeedHack,
    Teleport,
    SustainedSpeedHack,
    ActionSpam,
    InvalidAction
}

public enum CheatStatus
{
    Ok,
    Warn,
    Restrict,
    Kicked
}

/// <summary>
/// Area types on the map.
/// </summary>
public enum MapAreaType
{
    Park,
    Playground,
    Garden,
    Water,
    Other
}

/// <summary>
/// Point of interest categories on the map.
/// </summary>
public enum MapPOIType
{
    FoodDrink,
    Finance,
    Health,
    Education,
    Transport,
    Shop,
    Amenity,
    Other
}

/// <summary>
/// Path types on the map.
/// </summary>
public enum PathType
{
    Footway,
    Steps,
    Cycleway,
    Residential,
    Service,
    Road,
    Track,
    Other
}
