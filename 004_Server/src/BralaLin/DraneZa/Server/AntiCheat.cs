/*
 * Scores each reported player move for cheating and turns the running score into a status that
 * gates actions. ValidateMovement runs its checks in order: teleport distance, then instant speed,
 * then average speed over a bounded position history. It stops at the first violation, which
 * ApplyViolation adds to the player's CheatScore before UpdateCheatStatus maps that score to a
 * status. A clean move arriving more than one second after the last update lowers the score by
 * one. CanPerformAction reads the resulting status, so its answer depends on the violations that
 * ValidateMovement has recorded.
 */
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

public class AntiCheat
{
    private readonly ServerConfig _config;
    private readonly ILogger _logger;
    /// <summary>
    /// Number of (position, time) samples kept per player; older samples are dropped from the front
    /// of the queue.
    /// </summary>
    private const int PositionHistorySize = 20;

    public AntiCheat(ServerConfig config, ILogger logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Returns the first violation found, or null when the move passes or arrives under 0.1 s after
    /// the player's LastPositionUpdate. Teleport and speed failures return before the history is
    /// updated, so rejected positions never enter the history.
    /// </summary>
    public CheatViolation? ValidateMovement(Player player, Position newPosition)
    {
        var now = DateTime.UtcNow;
        var deltaTime = (now - player.LastPositionUpdate).TotalSeconds;

        // The 0.1 s floor also keeps the speed division below from dividing by zero or by a tiny
        // interval.
        if (deltaTime < 0.1) return null; // Too soon, ignore

        var distance = player.Position.DistanceTo(newPosition);

        // Check for teleport
        if (distance > _config.TeleportThresholdMeters)
        {
            // One teleport adds 10, which on its own moves a player with score 0 from Ok to Warn.
            var violation = new CheatViolation
            {
                Type = CheatViolationType.Teleport,
                Description = $"Teleport detekován: {distance:F1}m za {deltaTime:F2}s",
                Severity = 10
            };
            ApplyViolation(player, violation);
            return violation;
        }

        // Check for speed hack
        var speed = distance / deltaTime;
        // With the default 12 m/s this allows 18 m/s; for example, 10 m in 0.5 s is 20 m/s and
        // fails.
        var maxAllowedSpeed = _config.MaxSpeedMps * 1.5; // Allow some tolerance

        if (speed > maxAllowedSpeed)
        {
            // Severity 3 means four speed violations starting from zero reach 12 and Warn.
            var violation = new CheatViolation
            {
                Type = CheatViolationType.SpeedHack,
                Description = $"Podezřelá rychlost: {speed:F1}m/s (max {_config.MaxSpeedMps}m/s)",
                Severity = 3
            };
            ApplyViolation(player, violation);
            return violation;
        }

        // Track position history for bypass detection
        UpdatePositionHistory(player, newPosition, now);

        // Check for bypass via position history manipulation
        var historyViolation = ValidatePositionHistory(player);
        if (historyViolation != null)
        {
            ApplyViolation(player, historyViolation);
            return historyViolation;
        }

        // Decay cheat score over time (rehabilitation)
        if (player.CheatScore > 0 && deltaTime > 1.0)
        {
            // Lowers the score by one per qualifying clean move; for example, a score of 25
            // (Restrict) drops to 24 and the status falls to Warn without the change being logged.
            player.CheatScore = Math.Max(0, player.CheatScore - 1);
            UpdateCheatStatus(player);
        }

        return null; // No violation
    }

    /// <summary>
    /// Adds the severity to the score and recomputes the status. The status change is logged only
    /// when the status actually moved, while every violation is logged.
    /// </summary>
    private void ApplyViolation(Player player, CheatViolation violation)
    {
        player.CheatScore += violation.Severity;
        var oldStatus = player.CheatStatus;
        UpdateCheatStatus(player);

        if (player.CheatStatus != oldStatus)
        {
            _logger.LogWarning("Cheat status změněn: {Player} -> {Status} (score: {Score})",
                player.ClientUuid, player.CheatStatus, player.CheatScore);
        }

        _logger.LogWarning("Cheat violation: {Player} - {Type}: {Description}",
            player.ClientUuid, violation.Type, violation.Description);
    }

    private void UpdateCheatStatus(Player player)
    {
        // Bands are checked from highest down: 0–9 is Ok, 10–24 Warn, 25–49 Restrict, and 50 or
        // more Kicked.
        player.CheatStatus = player.CheatScore switch
        {
            >= 50 => CheatStatus.Kicked,
            >= 25 => CheatStatus.Restrict,
            >= 10 => CheatStatus.Warn,
            _ => CheatStatus.Ok
        };
    }

    private void UpdatePositionHistory(Player player, Position position, DateTime time)
    {
        // The newest sample goes to the back; trimming from the front keeps at most
        // PositionHistorySize entries.
        player.PositionHistory.Enqueue((position, time));

        while (player.PositionHistory.Count > PositionHistorySize)
        {
            player.PositionHistory.Dequeue();
        }
    }

    private CheatViolation? ValidatePositionHistory(Player player)
    {
        // Needs at least five samples before judging an average speed.
        if (player.PositionHistory.Count < 5) return null;

        var history = player.PositionHistory.ToArray();
        var first = history[0];
        var last = history[^1];

        var historyDuration = (last.Time - first.Time).TotalSeconds;
        // Skips spans shorter than MovementValidationWindowSec (5 s by default); with a positive
        // window this also avoids dividing by zero when the first and last timestamps match.
        if (historyDuration < _config.MovementValidationWindowSec) return null;

        // Calculate total distance travelled over window
        double totalDistance = 0;
        // Sums the leg lengths between consecutive samples, so a zig-zag path counts its full
        // length rather than the net displacement.
        for (int i = 1; i < history.Length; i++)
        {
            totalDistance += history[i - 1].Pos.DistanceTo(history[i].Pos);
        }

        // For example, 80 m over 5 s is 16 m/s, above the 14.4 m/s limit (12 × 1.2) applied next.
        var avgSpeed = totalDistance / historyDuration;

        // Check if sustained high speed over window (indicates continuous speed hack)
        if (avgSpeed > _config.MaxSpeedMps * 1.2)
        {
            return new CheatViolation
            {
                Type = CheatViolationType.SustainedSpeedHack,
                Description = $"Dlouhodobě vysoká rychlost: {avgSpeed:F1}m/s za {historyDuration:F0}s",
                Severity = 5
            };
        }

        return null;
    }

    /// <summary>
    /// Kicked blocks every action. Restrict blocks only the three listed action names, by exact
    /// case-sensitive match, and logs each block. Warn and Ok allow everything.
    /// </summary>
    public bool CanPerformAction(Player player, string actionType)
    {
        // Hard kick for very high cheat score
        if (player.CheatStatus == CheatStatus.Kicked)
        {
            return false;
        }

        // Restrict status: block game-changing actions
        if (player.CheatStatus == CheatStatus.Restrict)
        {
            var restrictedActions = new[] { "TaskComplete", "Kill", "EmergencyMeeting" };
            if (restrictedActions.Contains(actionType))
            {
                _logger.LogWarning("Akce {Action} blokována pro hráče {Player} (Restrict status)",
                    actionType, player.ClientUuid);
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Result of a failed movement check; Severity is the amount added to the player's CheatScore.
/// </summary>
public class CheatViolation
{
    public CheatViolationType Type { get; set; }
    public required string Description { get; set; }
    public int Severity { get; set; } // 1-10
}
