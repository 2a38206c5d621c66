using System;

namespace DraneZa.Server;

/// <summary>
/// Represents a dead body in the game world
/// </summary>
public class Body
{
    public required string BodyId { get; set; }
    public required string VictimId { get; set; }
    public required string KillerId { get; set; }
    public Position Location { get; set; } = new();
    public DateTime KilledAt { get; set; }
    public bool Reported { get; set; }
    public string? ReportedBy { get; set; }
}
