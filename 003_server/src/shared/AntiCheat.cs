/*
 * Checks each reported position against the player's last one and keeps a running cheat score on
 * the Player, which then gates actions. ValidateMovement tests speed before distance and returns
 * at most one violation per call, adding one to the score. A move that fails both tests is
 * therefore reported only as a speed violation. CanPerformAction blocks everything at the kick
 * threshold, and blocks kills and votes at the restrict threshold.
 */
using DraneZa.Shared;

namespace DraneZa.Server;

/// <summary>
/// Anti-cheat validation and cheat score tracking
/// </summary>
public partial class AntiCheat
{
    private readonly ServerConfig _config = new();

    public CheatViolation? ValidateMovement(Player player, Position newPosition)
    {
        // Validate speed
        var speed = CalculateSpeed(player.LastPosition, newPosition);
        if (speed > _config.MaxSpeedMps)
        {
            // Each violation adds one whatever its Severity, so with the default thresholds five
            // violations restrict a player and ten block every action.
            player.CheatScore++;
            return new CheatViolation
            {
                Type = CheatViolationType.Speed,
                Description = $"Speed {speed:F1} m/s exceeds limit {_config.MaxSpeedMps} m/s",
                Severity = 3
            };
        }

        // Validate teleport
        var distance = CalculateDistance(player.LastPosition, newPosition);
        // Default threshold 50 m: a 60 m jump between consecutive positions is flagged even when
        // the speed check passed.
        if (distance > _config.TeleportThresholdMeters)
        {
            player.CheatScore++;
            return new CheatViolation
            {
                Type = CheatViolationType.Teleport,
                Description = $"Teleport detected: {distance:F1}m in {_config.MovementValidationWindowSec}s",
                Severity = 5
            };
        }

        return null;
    }

    public bool CanPerformAction(Player player, string actionType)
    {
        // Block actions based on cheat score
        if (player.CheatScore >= _config.CheatScoreKickThreshold)
        {
            return false;
        }

        if (player.CheatScore >= _config.CheatScoreRestrictThreshold)
        {
            // Restrict certain actions
            if (actionType == "Kill" || actionType == "CastVote")
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Cheat violation record
/// </summary>
public class CheatViolation
{
    public CheatViolationType Type { get; set; }
    public required string Description { get; set; }
    public int Severity { get; set; }
}
