// ============================================================================
// Server/Game/MeetingState.cs
// Typy meetingu a hlasování
// ============================================================================

namespace DraneZa.Server;

/// <summary>
/// Typ meetingu: body report nebo emergency meeting.
/// </summary>
public enum MeetingType
{
    BodyReport = 0,
    Emergency = 1
}

/// <summary>
/// Určuje postup při rovnosti hlasů.
/// </summary>
public enum TiePolicy
{
    NoEject = 0,
    Random = 1,
    EjectLowestId = 2
}
