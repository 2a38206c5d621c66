/*
 * Declares the enums for game phase, player role and life state, task kind, sabotage kind and
 * state, meeting trigger, and vote tie policy.
 */
using System.Numerics;

namespace DraneZa.Server
{
    public enum GamePhase
    {
        /// <summary>
        /// Members are numbered from zero in declaration order, so reordering them changes any
        /// stored numeric value.
        /// </summary>
        Lobby,
        Playing,
        Meeting,
        Voting,
        Ended
    }

    public enum PlayerRole
    {
        Crew,
        Impostor
    }

    public enum PlayerState
    {
        Alive,
        Dead
    }

    public enum TaskType
    {
        Instant,
        Progress,
        MultiStep
    }

    public enum SabotageType
    {
        CommsBlackout,
        CriticalMeltdown
    }

    public enum SabotageState
    {
        Inactive,
        Active,
        Repaired
    }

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
}
