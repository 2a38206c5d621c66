/*
 * Applies game rules to the player, body, task and meeting objects that the caller owns and passes
 * in. Each Try method checks its preconditions in a fixed order and returns a success flag with a
 * text reason, and it changes the passed objects only on success. The class keeps no game state of
 * its own apart from a Random used for vote tie-breaks, role shuffling and task placement. The
 * methods cover a round from role assignment and task generation, through kills, reports and
 * emergency calls, meetings and votes, to ejection and win checks.
 */
namespace DraneZa.Server;

using DraneZa.Shared;
using DraneZa.Data;
using System.Collections.Concurrent;

/// <summary>
/// Server-side game logic: kill gating, meeting lifecycle, voting, win conditions, etc.
/// </summary>
public class GameLogic
{
    /// <summary>
    /// ResolveVoting, AssignRoles and GenerateTasks all share this instance. System.Random is not
    /// safe for concurrent use, so calls on one GameLogic must not overlap.
    /// </summary>
    private readonly Random _random = new();

    /// <summary>
    /// Attempt to kill a player. Returns (success, reason, body).
    /// </summary>
    public (bool Success, string Reason, Body? Body) TryKill(
        Player killer,
        Player victim,
        Dictionary<string, Player> players,
        List<Body> bodies)
    {
        // Checks run in this order: killer role, then victim status, then killer status. The first
        // check that fails sets the reason. Only Alive victims pass, so Dead and Ejected victims
        // are refused alike.
        if (killer.Role != PlayerRole.Impostor)
            return (false, "Only impostors can kill", null);

        if (victim.Status != PlayerStatus.Alive)
            return (false, "Target already dead or ejected", null);

        if (killer.Status != PlayerStatus.Alive)
            return (false, "You are already dead", null);

        // The victim's status changes first. The body then records both player ids and the
        // victim's position at this moment, and it is appended to the caller's list.
        victim.Status = PlayerStatus.Dead;
        var body = new Body(victim.PlayerId, killer.PlayerId, victim.Position);
        bodies.Add(body);

        return (true, "", body);
    }

    /// <summary>
    /// Attempt to report a body. Returns (success, reason).
    /// </summary>
    public (bool Success, string Reason, Body? Body) TryReportBody(
        Player reporter,
        string bodyId,
        List<Body> bodies)
    {
        if (reporter.Status != PlayerStatus.Alive)
            return (false, "You are dead and cannot report", null);

        // Finds the body by BodyId, and the first match wins. The method checks only the
        // reporter's status and that the body exists.
        var body = bodies.FirstOrDefault(b => b.BodyId == bodyId);
        if (body == null)
            return (false, "Body not found", null);

        return (true, "", body);
    }

    /// <summary>
    /// Attempt to call an emergency meeting. Returns (success, reason).
    /// </summary>
    public (bool Success, string Reason) TryCallEmergencyMeeting(
        Player caller,
        int maxMeetings,
        int cooldownMs)
    {
        if (caller.Status != PlayerStatus.Alive)
            return (false, "You are dead and cannot call meetings");

        // Calls are counted per player. With maxMeetings = 2 the first two calls pass, and the
        // third is refused because the count already equals 2.
        if (caller.EmergencyMeetingCalls >= maxMeetings)
            return (false, "No emergency meetings remaining");

        // The counter goes up here, so a successful return has already used one of the player's
        // calls.
        caller.EmergencyMeetingCalls++;
        return (true, "");
    }

    /// <summary>
    /// Create a new meeting. Called by LobbyActor after kill/report or emergency call.
    /// </summary>
    public Meeting StartMeeting(
        MeetingType type,
        string callerId,
        Position meetingLocation,
        string? reportedBodyId,
        int arrivalBaseMs,
        int votingPhaseMs,
        int discussionPhaseMs)
    {
        // Both deadlines are measured from now. With discussion at 15,000 ms and voting at 30,000
        // ms, discussion ends 15 s later and voting 45 s later. The meeting starts in PreMeeting,
        // so TryCastVote refuses votes until its Phase is set to DiscussionAndVoting.
        return new Meeting
        {
            Type = type,
            CallerId = callerId,
            MeetingLocation = meetingLocation,
            ReportedBodyId = reportedBodyId,
            DiscussionEnds = DateTime.UtcNow.AddMilliseconds(discussionPhaseMs),
            VotingEnds = DateTime.UtcNow.AddMilliseconds(discussionPhaseMs + votingPhaseMs),
            Phase = MeetingPhase.PreMeeting
        };
    }

    /// <summary>
    /// Check if a player has arrived at the meeting location.
    /// </summary>
    public bool CheckPlayerArrival(Player player, Meeting meeting)
    {
        return true; // Assume all connected players arrive
    }

    /// <summary>
    /// Attempt to cast a vote. Returns (success, reason).
    /// </summary>
    public (bool Success, string Reason) TryCastVote(
        Player voter,
        string targetId,
        Meeting meeting,
        Dictionary<string, Player> players)
    {
        if (meeting.Phase != MeetingPhase.DiscussionAndVoting)
            return (false, "Voting is not active");

        // The voter is checked through its own dictionary entry by id, which must exist and be
        // Alive. A voter id missing from the dictionary is refused.
        if (!players.ContainsKey(voter.PlayerId) || players[voter.PlayerId].Status != PlayerStatus.Alive)
            return (false, "You are not a valid voter");

        // "skip" is a reserved target that bypasses the target check and means no ejection. Any
        // other target must be an Alive player, so dead players cannot be voted for.
        if (targetId != "skip" && (!players.ContainsKey(targetId) || players[targetId].Status != PlayerStatus.Alive))
            return (false, "Invalid target");

        // While HasVoted stays true, a cast vote cannot be changed.
        if (voter.HasVoted)
            return (false, "You have already voted");

        voter.HasVoted = true;
        voter.VoteTarget = targetId;

        return (true, "");
    }

    /// <summary>
    /// Resolve voting and determine ejection. Returns (ejectedPlayerId or "tie", wasImpostor, voteCounts).
    /// </summary>
    public (string EjectedId, bool WasImpostor, Dictionary<string, int> VoteCounts) ResolveVoting(
        Meeting meeting,
        Dictionary<string, Player> players,
        TiePolicy tiePolicy)
    {
        // Count votes
        var voteCounts = new Dictionary<string, int>();
        // Only Alive players' votes are counted, so a voter who died after voting drops out of the
        // tally.
        foreach (var voter in players.Values.Where(p => p.Status == PlayerStatus.Alive))
        {
            if (voter.HasVoted && voter.VoteTarget != null)
            {
                voteCounts[voter.VoteTarget] = voteCounts.GetValueOrDefault(voter.VoteTarget) + 1;
            }
        }

        // No votes at all counts as a tie, so nobody is ejected.
        if (voteCounts.Count == 0)
        {
            return ("tie", false, voteCounts);
        }

        // Find max vote count
        var maxVotes = voteCounts.Values.Max();
        // Example: votes A, A, B, skip give {A:2, B:1, skip:1}. The maximum is 2 and only A
        // reaches it, so A is ejected. Votes A, B give two top entries at 1 each, which is a tie.
        var topPlayers = voteCounts.Where(kvp => kvp.Value == maxVotes).Select(kvp => kvp.Key).ToList();

        if (topPlayers.Count > 1)
        {
            // Tie
            if (tiePolicy == TiePolicy.RandomPick)
            {
                // Under RandomPick, skip is an equal candidate in the draw. A tie between skip and
                // a player can therefore land on skip, which again means no ejection.
                var randomId = topPlayers[_random.Next(topPlayers.Count)];
                if (randomId == "skip")
                    return ("tie", false, voteCounts);
                var ejected = players[randomId];
                return (randomId, ejected.Role == PlayerRole.Impostor, voteCounts);
            }
            else
            {
                return ("tie", false, voteCounts);
            }
        }

        var ejectedId = topPlayers[0];
        // A plain majority for skip also reports "tie", so EjectedId cannot tell skip from a real
        // tie. VoteCounts still shows which one happened.
        if (ejectedId == "skip")
            return ("tie", false, voteCounts);
        var ejectedPlayer = players[ejectedId];
        return (ejectedId, ejectedPlayer.Role == PlayerRole.Impostor, voteCounts);
    }

    /// <summary>
    /// Eject a player.
    /// </summary>
    public void EjectPlayer(Player player)
    {
        // Ejection only sets the status. The Alive-only filters in voting and win checks then
        // leave the player out.
        player.Status = PlayerStatus.Ejected;
    }

    /// <summary>
    /// Attempt to start a task. Returns (success, reason).
    /// </summary>
    public (bool Success, string Reason) TryStartTask(
        Player player,
        string taskId,
        List<GameTask> tasks)
    {
        if (player.Status != PlayerStatus.Alive)
            return (false, "Dead players cannot do tasks");

        // Only the task's existence and completion are checked here. The assignment check happens
        // in TryTaskProgress.
        var task = tasks.FirstOrDefault(t => t.TaskId == taskId);
        if (task == null)
            return (false, "Task not found");

        if (task.CompletedByPlayerId != null)
            return (false, "Task already completed");

        return (true, "");
    }

    /// <summary>
    /// Update task progress. Returns (success, reason, isCompleted).
    /// </summary>
    public (bool Success, string Reason, bool IsCompleted) TryTaskProgress(
        Player player,
        string taskId,
        List<GameTask> tasks,
        int step = 1)
    {
        if (player.Status != PlayerStatus.Alive)
            return (false, "Dead players cannot do tasks", false);

        var task = tasks.FirstOrDefault(t => t.TaskId == taskId);
        if (task == null)
            return (false, "Task not found", false);

        if (task.AssignedPlayerId != player.PlayerId)
            return (false, "You are not assigned to this task", false);

        if (task.CompletedByPlayerId != null)
            return (false, "Task already completed", false);

        // Update progress
        task.Progress = Math.Min(task.Progress + step, task.Steps);

        // Completion is recorded once. Later calls hit the CompletedByPlayerId check and are
        // refused, so CompletedTasks grows by one per task.
        if (task.Progress >= task.Steps)
        {
            task.CompletedByPlayerId = player.PlayerId;
            task.CompletedAtUtc = DateTime.UtcNow;
            player.CompletedTasks++;
            return (true, "", true);
        }

        return (true, "", false);
    }

    /// <summary>
    /// Cancel task if player moved away too long.
    /// </summary>
    public void CancelTaskIfAway(Player player, List<GameTask> tasks)
    {
    }

    /// <summary>
    /// Check win conditions. Returns (gameOver, winner, reason).
    /// </summary>
    public (bool GameOver, string Winner, string Reason) CheckWinConditions(
        Dictionary<string, Player> players,
        List<GameTask> tasks)
    {
        // The role counts below include only Alive players. Dead and Ejected players are ignored.
        var alivePlayers = players.Values.Where(p => p.Status == PlayerStatus.Alive).ToList();
        var aliveImpostors = alivePlayers.Where(p => p.Role == PlayerRole.Impostor).ToList();
        var aliveCrew = alivePlayers.Where(p => p.Role == PlayerRole.Crew).ToList();

        // Condition 1: No impostors remain
        if (aliveImpostors.Count == 0)
        {
            // This check runs first, so when no impostors and no crew are alive, the crew still
            // win.
            return (true, "Crew", "All impostors ejected");
        }

        // Condition 2: Impostors >= Crew
        if (aliveImpostors.Count >= aliveCrew.Count)
        {
            // Example: 1 impostor and 1 crew alive ends the game for the impostors, while 1
            // impostor and 2 crew lets it continue.
            return (true, "Impostors", "Crew eliminated");
        }

        // Condition 3: Tasks complete
        var totalTaskSteps = tasks.Sum(t => t.Steps);
        var completedTaskSteps = tasks.Sum(t => t.Progress);
        if (totalTaskSteps > 0 && completedTaskSteps >= totalTaskSteps)
        {
            return (true, "Crew", "All tasks completed");
        }

        return (false, "", "");
    }

    /// <summary>
    /// Assign roles to players.
    /// </summary>
    public void AssignRoles(List<Player> players, int impostorCount)
    {
        // Shuffle and assign
        var shuffled = players.ToList();
        // Fisher-Yates shuffle: each position i swaps with a random index from 0 to i, so every
        // ordering is equally likely. Working on a copy leaves the caller's list order unchanged,
        // while the shared Player objects still receive their roles.
        for (int i = shuffled.Count - 1; i > 0; i--)
        {
            int j = _random.Next(i + 1);
            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
        }

        for (int i = 0; i < shuffled.Count; i++)
        {
            // The first impostorCount players after the shuffle become impostors. An impostorCount
            // at or above the player count makes everyone an impostor, and zero or a negative
            // count makes everyone crew.
            shuffled[i].Role = i < impostorCount ? PlayerRole.Impostor : PlayerRole.Crew;
        }
    }

    /// <summary>
    /// Generate random task locations.
    /// </summary>
    public List<GameTask> GenerateTasks(int count, Position center, double radius)
    {
        var tasks = new List<GameTask>();
        // Each task gets 3 or 5 steps, with equal chance.
        var stepsPerTask = new int[] { 3, 5 };

        for (int i = 0; i < count; i++)
        {
            var steps = stepsPerTask[_random.Next(stepsPerTask.Length)];
            // Takes the first 8 hex characters of a new GUID. The "N" format has no dashes.
            var taskId = Guid.NewGuid().ToString("N")[..8];

            // The meter radius is turned into degrees by dividing by 111,000 for latitude and
            // 85,000 for longitude, and offsets fall uniformly within ± that amount. Example:
            // radius 300 gives up to ±0.0027° latitude and ±0.0035° longitude. The area is a box
            // rather than a circle.
            var location = new Position(
                center.Lat + (_random.NextDouble() - 0.5) * 2 * (radius / 111000.0),
                center.Lon + (_random.NextDouble() - 0.5) * 2 * (radius / 85000.0)
            );

            tasks.Add(new GameTask(taskId, steps, location, $"Task {i + 1}"));
        }

        return tasks;
    }
}
