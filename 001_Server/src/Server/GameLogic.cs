/*
 * Implements the game rules as checks over state that the caller passes in. Each Try method
 * validates a request in a fixed order and returns a success flag with a user-facing reason. It
 * mutates the given players, bodies, tasks or meetings only after every check passes. Distances
 * come from Position.CalculateDistance and are compared with metre limits written inline, not read
 * from ServerConfig. Nothing here locks, and LobbyActor calls these methods from its single action
 * loop. It also calls CheckWinConditions after kills, ejections and completed tasks.
 */
namespace DraneZa.Server;

public class GameLogic
{
    // Kill player if killer is impostor and within range
    public (bool success, string? reason, Body? body) TryKill(
        Player killer, 
        Player victim, 
        Dictionary<string, Player> players, 
        List<Body> bodies)
    {
        // Check if killer can kill
        if (!killer.CanKill())
            return (false, "Кулдаун убийства не истек", null);
        
        // Check if victim is alive
        if (victim.IsDead)
            return (false, "Цель уже мертва", null);
        
        // Check distance
        var distance = Position.CalculateDistance(killer.LastPosition!, victim.LastPosition!);
        // 20 m equals the default ServerConfig.KillDistanceM. The comparison is strict, so a
        // target at exactly 20.0 m can still be killed.
        if (distance > 20)
            return (false, $"Цель слишком далеко: {distance:F1}м", null);
        
        // Execute kill
        var body = new Body
        {
            PlayerId = victim.Id,
            Position = victim.LastPosition!,
            DeathTime = DateTime.UtcNow,
            IsReported = false
        };
        
        // These three mutations run only after every check has passed, so a rejected kill leaves
        // the bodies list, the victim and the killer unchanged.
        bodies.Add(body);
        victim.IsDead = true;
        killer.LastKillTime = DateTime.UtcNow;
        
        return (true, null, body);
    }

    // Try to report a body (requires proximity)
    public (bool success, string? reason, Body? body) TryReportBody(
        Player reporter,
        string bodyId,
        List<Body> bodies)
    {
        // Dead impostors pass this check; only dead crewmates are refused.
        if (reporter.IsDead && reporter.Role != Role.Impostor)
            return (false, "Мёртвый игрок не может репортить", null);

        // Looks the body up by id; if ids repeat, the first match wins.
        var body = bodies.FirstOrDefault(b => b.Id == bodyId);
        if (body == null)
            return (false, "Труп не найден", null);

        // The flag is set further down on success, so a second report of the same body fails here
        // instead of starting another meeting.
        if (body.IsReported)
            return (false, "Труп уже был обнаружен", null);

        if (reporter.LastPosition == null)
            return (false, "Позиция игрока неизвестна", null);

        var distance = Position.CalculateDistance(reporter.LastPosition, body.Position);
        // 50 m equals the default ReportDistanceM, and a body at exactly 50.0 m can still be
        // reported.
        if (distance > 50)
            return (false, $"Труп слишком далеко: {distance:F1}м", null);

        body.IsReported = true;
        body.ReportedBy = reporter.Id;

        return (true, null, body);
    }

    // Emergency meeting can be called by alive player, but has per-player cooldown
    public (bool success, string? reason) TryCallEmergencyMeeting(Player caller, int maxMeetings, int cooldownMs)
    {
        // Same rule as for reports: dead impostors may call a meeting, dead crewmates may not.
        if (caller.IsDead && caller.Role != Role.Impostor)
            return (false, "Мёртвый игрок не может вызывать совещание");

        // Check if player has exceeded max meetings
        if (caller.EmergencyMeetingCount >= maxMeetings)
            return (false, $"Лимит совещаний достигнут ({maxMeetings})");

        // Check cooldown
        if (caller.LastEmergencyMeetingTime.HasValue)
        {
            // Measures the time since this caller's previous meeting. A null timestamp means there
            // was no earlier meeting, so the cooldown check is skipped.
            var timeSinceLastMeeting = (DateTime.UtcNow - caller.LastEmergencyMeetingTime.Value).TotalMilliseconds;
            if (timeSinceLastMeeting < cooldownMs)
            {
                // Example: with a 20000 ms cooldown and 12345.6 ms elapsed, the cast truncates to
                // 12345 and the message reports 7655 ms.
                var remainingMs = cooldownMs - (int)timeSinceLastMeeting;
                return (false, $"Кулдаун совещания: {remainingMs}мс");
            }
        }

        // This method only checks. LobbyActor.StartMeetingAsync increments EmergencyMeetingCount
        // and sets LastEmergencyMeetingTime once the meeting actually starts.
        return (true, null);
    }

    // Start a meeting (discussion or voting)
    public Meeting StartMeeting(
        MeetingType type,
        string callerId,
        Position meetingLocation,
        string? reportedBodyId,
        int arrivalBaseMs,
        int votingPhaseMs,
        int discussionPhaseMs)
    {
        // Both deadlines are measured from the same moment, not one after the other. With 15000
        // and 45000, arrival closes 15 s after the call and voting ends 45 s after it.
        return new Meeting
        {
            Type = type,
            MeetingLocation = meetingLocation,
            CalledBy = callerId,
            ReportedBodyId = reportedBodyId,
            ArrivalDeadline = DateTime.UtcNow.AddMilliseconds(arrivalBaseMs),
            VotingPhaseEnd = DateTime.UtcNow.AddMilliseconds(votingPhaseMs),
        };
    }

    // Check if player arrived at meeting (within radius)
    public bool CheckPlayerArrival(Player player, Meeting meeting)
    {
        if (player.LastPosition == null)
            return false;

        // 100 m equals the default MeetingArrivalRadiusM, and the test is inclusive.
        const double meetingRadiusM = 100;
        var distance = Position.CalculateDistance(player.LastPosition, meeting.MeetingLocation);

        if (distance <= meetingRadiusM)
        {
            // Records only the first moment the player is seen inside the radius, with
            // default(DateTime) meaning not yet entered. HandleLocationUpdateAsync resets it to
            // default whenever the position changes.
            if (player.EnteredMeetingAt == default)
                player.EnteredMeetingAt = DateTime.UtcNow;
            return true;
        }
        return false;
    }

    // Cast vote
    public (bool success, string? reason) TryCastVote(
        Player voter,
        string targetId,
        Meeting meeting,
        Dictionary<string, Player> players)
    {
        if (voter.IsDead)
            return (false, "Мёртвый игрок не может голосовать");

        if (meeting.IsClosed)
            return (false, "Совещание закрыто");

        // The voter must already be listed in ArrivedPlayerIds. CheckPlayerArrival does not add to
        // that set; it only returns whether the player is inside the radius.
        if (!meeting.ArrivedPlayerIds.Contains(voter.Id))
            return (false, "Нужно быть на месте совещания");

        // Each voter gets one vote, and a vote cannot be changed later.
        if (meeting.Votes.ContainsKey(voter.Id))
            return (false, "Вы уже проголосовали");

        var target = players.GetValueOrDefault(targetId);
        // "skip" is the reserved abstain target. Any other value must be a key of the players
        // dictionary.
        if (targetId != "skip" && target == null)
            return (false, "Цель не найдена");

        if (target != null && target.IsDead)
            return (false, "Нельзя голосовать за труп");

        // Votes maps the voter id to either a target key or "skip".
        meeting.Votes[voter.Id] = targetId;
        return (true, null);
    }

    // Resolve voting and eject player
    public (string? ejectedId, bool isTie, Dictionary<string, int> voteCounts) ResolveVoting(
        Meeting meeting,
        Dictionary<string, Player> players,
        TiePolicy tiePolicy)
    {
        // Every living player counts toward the majority, including those who have not arrived or
        // not voted. The majority is floor(n/2)+1: 5 alive need 3 votes, and 4 alive also need 3.
        var alivePlayerIds = players.Values.Where(p => !p.IsDead).Select(p => p.Id).ToList();
        var totalVotingPlayers = alivePlayerIds.Count;

        // Majority rule
        var majorityThreshold = Math.Floor(totalVotingPlayers / 2.0) + 1;

        // Count votes
        var voteCounts = new Dictionary<string, int>();
        foreach (var vote in meeting.Votes.Values)
        {
            // Skip votes add to no count, so they only make a majority harder to reach.
            if (vote == "skip") continue;
            voteCounts[vote] = voteCounts.GetValueOrDefault(vote) + 1;
        }

        // Check majority
        foreach (var (targetId, count) in voteCounts)
        {
            // At most one target can hold a strict majority, so returning the first match is
            // unambiguous.
            if (count >= majorityThreshold)
                return (targetId, false, voteCounts);
        }

        // Tie handling
        if (voteCounts.Count == 0 || voteCounts.Values.Distinct().Count() == 1)
        {
            // All skip or equal votes
            if (tiePolicy == TiePolicy.LastVictim)
                return (meeting.LastEmergencyVictimId, true, voteCounts);
            else
                return (null, true, voteCounts);
        }

        // Reached when the counts differ but nobody has a majority, for example 2 and 1 with 5
        // alive: this is neither a tie nor an ejection. The tie branch above also fires when only
        // one target was named below the majority, for example a single vote for A with 5 alive,
        // because Distinct then yields one value.
        return (null, false, voteCounts);
    }

    // Eject player
    public void EjectPlayer(Player player)
    {
        // An ejection is recorded only by setting IsDead; a player who is already dead is left
        // unchanged.
        if (!player.IsDead)
            player.IsDead = true;
    }

    // Start task
    public (bool success, string? reason) TryStartTask(Player player, string taskId, List<GameTask> tasks)
    {
        if (player.IsDead)
            return (false, "Мёртвый игрок не может выполнять задания");

        var task = tasks.FirstOrDefault(t => t.Id == taskId);
        if (task == null)
            return (false, "Задание не найдено");

        if (task.IsCompleted)
            return (false, "Задание уже выполнено");

        // A task held by another player is refused, but the same player may restart their own
        // task.
        if (task.AssignedTo != null && task.AssignedTo != player.Id)
            return (false, "Задание уже выполняется другим игроком");

        if (player.LastPosition == null)
            return (false, "Позиция игрока неизвестна");

        var distance = Position.CalculateDistance(player.LastPosition, task.Position);
        // 5 m equals the default TaskStartDistanceM, and a player at exactly 5.0 m passes.
        if (distance > 5) // TaskStartDistanceM
            return (false, $"Нужно быть ближе к заданию: {distance:F1}м");

        // Setting AssignedTo makes TryTaskProgress accept steps only from this player.
        task.AssignedTo = player.Id;
        task.IsActive = true;

        return (true, null);
    }

    // Task progress
    public (bool success, string? reason, bool isCompleted) TryTaskProgress(
        Player player,
        string taskId,
        List<GameTask> tasks,
        int step = 1)
    {
        if (player.IsDead)
            return (false, "Мёртвый игрок не может выполнять задания", false);

        var task = tasks.FirstOrDefault(t => t.Id == taskId);
        if (task == null)
            return (false, "Задание не найдено", false);

        // This also rejects a task with no assignee, because a null AssignedTo never equals a
        // player id.
        if (task.AssignedTo != player.Id)
            return (false, "Это не ваше задание", false);

        if (player.LastPosition == null)
            return (false, "Позиция игрока неизвестна", false);

        var distance = Position.CalculateDistance(player.LastPosition, task.Position);
        if (distance > 5) // TaskStartDistanceM
            return (false, $"Отошли от задания: {distance:F1}м", false);

        // Progress is added per accepted request. With the default step of 1, a task needs 100
        // accepted requests to finish, and any overshoot is clamped to 100.
        task.ProgressPercent += step;
        if (task.ProgressPercent >= 100)
        {
            task.ProgressPercent = 100;
            task.IsCompleted = true;
            return (true, null, true);
        }

        return (true, null, false);
    }

    /// <summary>
    /// Frees every task assigned to the player that lies more than 5 m from their last position. A
    /// player with no known position keeps all of their tasks.
    /// </summary>
    public void CancelTaskIfAway(Player player, List<GameTask> tasks)
    {
        foreach (var task in tasks.Where(t => t.AssignedTo == player.Id))
        {
            if (player.LastPosition != null)
            {
                var distance = Position.CalculateDistance(player.LastPosition, task.Position);
                if (distance > 5) // TaskStartDistanceM
                {
                    task.AssignedTo = null;
                    task.IsActive = false;
                }
            }
        }
    }

    // Check win conditions
    public (bool gameOver, string? winner, string? reason) CheckWinConditions(
        Dictionary<string, Player> players,
        List<GameTask> tasks)
    {
        var alivePlayers = players.Values.Where(p => !p.IsDead).ToList();
        var aliveImpostors = alivePlayers.Count(p => p.Role == Role.Impostor);
        // Example: 1 impostor and 1 crewmate alive ends the game for the impostors through the
        // last check.
        var aliveCrewmates = alivePlayers.Count - aliveImpostors;

        // All() is true for an empty list, so with zero tasks the crewmates win at the first
        // check. Tasks are checked before the head counts, so finishing the last task wins for the
        // crewmates even when impostors outnumber them.
        var allTasksCompleted = tasks.All(t => t.IsCompleted);

        // Crewmates win: all tasks completed
        if (allTasksCompleted)
            return (true, "crewmates", "Все задания выполнены");

        // Crewmates win: all impostors are out
        if (aliveImpostors == 0)
            return (true, "crewmates", "Все импостеры устранены");

        // Impostors win: equal or better numbers
        if (aliveImpostors >= aliveCrewmates)
            return (true, "impostors", "Импостеры равны или превосходят численностью");

        return (false, null, null);
    }

    // Assign roles at game start
    public void AssignRoles(List<Player> players, int impostorCount)
    {
        var random = new Random();
        // Ordering by random keys shuffles a copy of the list, so the caller's list keeps its
        // order. Only the roles on the shared Player objects change.
        var shuffled = players.OrderBy(_ => random.Next()).ToList();

        // With 5 players and impostorCount 2, the first two shuffled players become impostors and
        // the other three crewmates. If the count exceeds the number of players, every player
        // becomes an impostor.
        for (int i = 0; i < impostorCount && i < shuffled.Count; i++)
            shuffled[i].Role = Role.Impostor;

        for (int i = impostorCount; i < shuffled.Count; i++)
            shuffled[i].Role = Role.Crewmate;
    }

    // Generate tasks
    public List<GameTask> GenerateTasks(int count, Position center, double radius)
    {
        var tasks = new List<GameTask>();
        var random = new Random();

        for (int i = 0; i < count; i++)
        {
            // A uniform angle combined with the square root of a uniform radius spreads points
            // evenly over the disc's area instead of bunching them at the centre.
            var angle = random.NextDouble() * 2 * Math.PI;
            var distance = Math.Sqrt(random.NextDouble()) * radius;

            // Converts metres to degrees at about 111000 m per degree of latitude. The longitude
            // offset is divided by cos(latitude) because longitude degrees shrink toward the
            // poles: at latitude 60, a 111 m eastward offset becomes 0.002 degrees.
            var taskPosition = new Position
            {
                Latitude = center.Latitude + (distance * Math.Cos(angle)) / 111000,
                Longitude = center.Longitude + (distance * Math.Sin(angle)) / (111000 * Math.Cos(center.Latitude * Math.PI / 180))
            };

            tasks.Add(new GameTask
            {
                Title = $"Задание {i + 1}",
                Position = taskPosition
            });
        }

        return tasks;
    }
}
