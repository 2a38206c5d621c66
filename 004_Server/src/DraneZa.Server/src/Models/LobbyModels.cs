namespace DraneZa.Server;

/// <summary>
/// Informace o hráči pro admin API
/// </summary>
public class AdminPlayerInfo
{
    public required string PlayerId { get; set; }
    public required string DisplayName { get; set; }
    public required PlayerState State { get; set; }
    public required PlayerRole Role { get; set; }
    public required Position Position { get; set; }
    public bool IsHost { get; set; }
    public int CheatScore { get; set; }
    public DateTime? KillCooldownEnd { get; set; }
    public string? VotedFor { get; set; }
}

/// <summary>
/// Informace o úkolu pro admin API
/// </summary>
public class AdminTaskInfo
{
    public required string TaskId { get; set; }
    public required string Name { get; set; }
    public required Position Location { get; set; }
    public HashSet<string> CompletedBy { get; set; } = new();
}

/// <summary>
/// Informace o těle pro admin API
/// </summary>
public class AdminBodyInfo
{
    public required string VictimId { get; set; }
    public required Position Position { get; set; }
    public DateTime? ReportedAt { get; set; }
}

/// <summary>
/// Systémová zpráva - oznámení serveru uživateli
/// </summary>
public class SystemMessagePayload
{
    public required string Message { get; set; }
    public DateTime Timestamp { get; set; }
}
