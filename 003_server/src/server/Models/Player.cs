/*
 * Holds the mutable state the server keeps for one player: identity, position, role, life and
 * cheat status, action timestamps, task progress, lobby flags and sync data. A new instance starts
 * as an alive crewmate with a clean cheat status and no emergency meetings used.
 */
using System;
using System.Collections.Generic;

namespace DraneZa.Server;

/// <summary>
/// Represents a player in the game lobby
/// </summary>
public class Player
{
    public required string ClientUuid { get; set; }
    public required string DisplayName { get; set; }
    public Position Position { get; set; }
    public PlayerRole Role { get; set; } = PlayerRole.Crewmate;
    public PlayerState State { get; set; } = PlayerState.Alive;
    public CheatStatus CheatStatus { get; set; } = CheatStatus.Clean;
    public int CheatScore { get; set; }

    // Game actions tracking
    public DateTime ConnectedAt { get; set; }
    public DateTime LastPositionUpdate { get; set; }
    /// <summary>
    /// These nullable timestamps stay null until the matching action first happens.
    /// </summary>
    public DateTime? LastKillTime { get; set; }
    public DateTime? LastEmergencyMeetingTime { get; set; }
    public int EmergencyMeetingsUsed { get; set; }
    public List<string> CompletedTaskIds { get; set; } = new();
    /// <summary>
    /// A null CurrentTaskId and TaskStartTime mean no task is in progress.
    /// </summary>
    public string? CurrentTaskId { get; set; }
    public DateTime? TaskStartTime { get; set; }
    public DateTime? LastTaskProgressTime { get; set; }
    public bool IsOwner { get; set; }
    public bool IsReady { get; set; }
    
    // Sync tracking
    public long LastEventId { get; set; }
    public int Ping { get; set; }

    // Position history for anti-cheat
    public Queue<(Position Position, DateTime Timestamp)> PositionHistory { get; set; } = new();
}
