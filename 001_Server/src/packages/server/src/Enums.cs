/*
 * Declares enumerations for player roles and states, game phases, task and meeting kinds, vote-tie
 * handling and anti-cheat violation kinds, plus two shared System.Text.Json option sets.
 */
using System.Text.Json;

namespace DraneZa.Server;

public enum PlayerRole
{
    Crew,
    Impostor,
}

public enum PlayerState
{
    Alive,
    Dead,
}

public enum GamePhase
{
    Lobby,
    Playing,
    Meeting,
    Voting,
    Ended,
}

public enum TaskType
{
    Instant,
    Progress,
    MultiStep,
}

public enum MeetingType
{
    BodyReport,
    Emergency,
}

public enum TiePolicy
{
    NoEject,
    Random,
    EjectLowestId,
}

/// <summary>Anti-cheat violation kinds.</summary>
public enum CheatViolationType
{
    SpeedHack,
    Teleport,
    SustainedSpeedHack,
    ActionSpam,
    InvalidAction,
}

/// <summary>Shared JSON serializer options.</summary>
public static class JsonOptions
{
    /// <summary>
    /// Writes property names in camelCase with no whitespace between tokens.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>
    /// Uses the same camelCase naming as Default but adds indentation and line breaks.
    /// </summary>
    public static readonly JsonSerializerOptions Indented = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
}
