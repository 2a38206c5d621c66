using System;

namespace DraneZa.Server;

/// <summary>
/// Represents a task that crewmates must complete
/// </summary>
public class GameTask
{
    public required string TaskId { get; set; }
    public required string Name { get; set; }
    public Position Location { get; set; } = new();
    public TaskType Type { get; set; } = TaskType.Short;
    public int DurationMs { get; set; } = 4000;
    public int Steps { get; set; } = 2;
}
