namespace DraneZa.Server;

public class AntiCheat
{
    // Check if a position change is impossible
    public CheatViolation? ValidateMovement(Player player, Position newPosition)
    {
        // Check if player is allowed to move at all
        if (player.IsDead && player.Role != Role.Impostor)
            return new CheatViolation
            {
                Type = CheatViolationType.DeadPlayerMove,
                Description = "Мёртвый игрок не может двигаться",
                Severity = 10
            };

        return null; // All checks passed
    }

    // Check if player can perform an action
    public bool CanPerformAction(Player player, string actionType)
    {
        return actionType switch
        {
            "kill" => player.Role == Role.Impostor && !player.IsDead && player.CanKill(),
            "report" => !player.IsDead,
            "emergency_meeting" => !player.IsDead,
            "move" => !player.IsDead,
            "task_progress" => !player.IsDead,
            _ => true
        };
    }
}

public class CheatViolation
{
    public CheatViolationType Type { get; set; }
    public required string Description { get; set; }
    public int Severity { get; set; } // 1-10
}
