using System;
using System.Collections.Generic;

namespace DraneZa.Server;

/// <summary>
/// Repair station for sabotage with multiple stations redundancy
/// </summary>
public class RepairStation
{
    public required string StationId { get; set; }
    public required string Name { get; set; }
    public Position Location { get; set; } = new();
    public bool IsBeingRepaired { get; set; }
    public string? RepairingPlayerId { get; set; }
    public DateTime? RepairStartTime { get; set; }
    public bool IsRepaired { get; set; }
    public int RepairDurationMs { get; set; } = 15000; // 15 seconds per station
}

/// <summary>
/// Represents an active sabotage event
/// </summary>
public class Sabotage
{
    public required string SabotageId { get; set; }
    public SabotageType Type { get; set; }
    public SabotageState State { get; set; } = SabotageState.Idle;
    public required string InitiatorId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? Deadline { get; set; }
    public DateTime? RepairedAt { get; set; }
    public string? RepairedBy { get; set; }
    
    // For multiple repair stations redundancy
    public List<RepairStation> RepairStations { get; set; } = new();
    public int RequiredSimultaneousRepairs { get; set; } = 2; // Majority required for most sabotages
}
