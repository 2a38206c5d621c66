namespace DraneZa.Server;

/// <summary>
/// Stav hráče z pohledu detekce cheatů.
/// </summary>
public enum CheatStatus
{
    Ok = 0,
    Warn = 1,
    Restrict = 2,
    Kicked = 3
}

/// <summary>
/// Typy cheat detekcí.
/// </summary>
public enum CheatViolationType
{
    SpeedHack,
    Teleport,
    SustainedSpeedHack,
    ActionSpam,
    InvalidAction
}
