/*
 * Enforces the game rules for a location-based social deduction game: kills, body reports,
 * emergency meetings, meeting arrival, voting, ejection, tasks, win checks, role assignment and
 * where tasks and repair stations are placed. The caller owns the players, bodies and meetings and
 * passes them in; these methods change them in place. Checks return a success flag with a Czech
 * error message and do not throw. A meeting depends on call order: StartMeeting sets the timeline,
 * CheckPlayerArrival fills ArrivedPlayers, TryCastVote accepts only arrived players, and
 * ResolveVoting counts the stored votes. All timing uses DateTime.UtcNow.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

public class GameLogic
{
    private readonly ServerConfig _config;
    private readonly ILogger _logger;
    private readonly OverpassService? _overpassService;
    /// <summary>
    /// Shared by task and repair-station placement; ResolveVoting and AssignRoles use their own
    /// random sources instead.
    /// </summary>
    private readonly Random _random = new();

    /// <summary>
    /// When overpassService is null, task and repair-station placement always use the geometric
    /// fallbacks.
    /// </summary>
    public GameLogic(ServerConfig config, ILogger logger, OverpassService? overpassService = null)
    {
        _config = config;
        _logger = logger;
        _overpassService = overpassService;
    }

    // ===== Kill logic =====

    public (bool Success, string? Error, Body? Body) TryKill(Player killer, Player victim,
        Dictionary<string, Player> players, List<Body> bodies)
    {
        // Checks run in a fixed order, so the caller sees only the first failing rule: role, then
        // killer alive, then victim alive, then cooldown, then distance.
        if (killer.Role != PlayerRole.Impostor)
            return (false, "Nejsi impostor", null);

        if (killer.State != PlayerState.Alive)
            return (false, "Jsi mrtvý", null);

        if (victim.State != PlayerState.Alive)
            return (false, "Oběť je již mrtvá", null);

        // Cooldown
        if (killer.LastKillTime.HasValue)
        {
            // A first kill has no LastKillTime and skips the cooldown; for example, with a
            // cooldown of 30000 ms and 12500 ms elapsed, remaining is 17.5 and the message reads
            // "Cooldown: 17.5s".
            var elapsed = (DateTime.UtcNow - killer.LastKillTime.Value).TotalMilliseconds;
            if (elapsed < _config.KillCooldownMs)
            {
                var remaining = (_config.KillCooldownMs - elapsed) / 1000;
                return (false, $"Cooldown: {remaining:F1}s", null);
            }
        }

        // Vzdálenost
        var distance = killer.Position.DistanceTo(victim.Position);
        // The limit is inclusive, so a victim at exactly KillDistanceM can still be killed.
        if (distance > _config.KillDistanceM)
            return (false, $"Příliš daleko ({distance:F1}m)", null);

        // Kill
        victim.State = PlayerState.Dead;
        // The cooldown starts at this kill, so the next attempt is measured from here.
        killer.LastKillTime = DateTime.UtcNow;

        // The body is left at the victim's position at the moment of death. Its id is the first 8
        // hex characters of a new GUID.
        var body = new Body
        {
            BodyId = Guid.NewGuid().ToString("N")[..8],
            VictimId = victim.ClientUuid,
            KillerId = killer.ClientUuid,
            Location = victim.Position,
            KilledAt = DateTime.UtcNow
        };
        // Adds the body to the caller's list, so TryReportBody can find it later by BodyId.
        bodies.Add(body);

        _logger.LogInformation("Kill: {Killer} zabil {Victim}, body {BodyId}",
            killer.ClientUuid, victim.ClientUuid, body.BodyId);

        return (true, null, body);
    }

    // ===== Report body logic =====

    public (bool Success, string? Error, Body? Body) TryReportBody(Player reporter, string bodyId,
        List<Body> bodies)
    {
        if (reporter.State != PlayerState.Alive)
            return (false, "Jsi mrtvý", null);

        // Finds the first body whose id matches; an unknown id gives "Tělo neexistuje".
        var body = bodies.FirstOrDefault(b => b.BodyId == bodyId);
        if (body == null)
            return (false, "Tělo neexistuje", null);

        // A body can be reported only once; later attempts fail even from other players.
        if (body.Reported)
            return (false, "Tělo již bylo reportnuto", null);

        var distance = reporter.Position.DistanceTo(body.Location);
        if (distance > _config.ReportDistanceM)
            return (false, $"Příliš daleko ({distance:F1}m)", null);

        // The body stays in the list, and the Reported flag alone marks it as handled.
        body.Reported = true;
        body.ReportedBy = reporter.ClientUuid;

        _logger.LogInformation("Report: {Reporter} reportnul tělo {BodyId}",
            reporter.ClientUuid, bodyId);

        return (true, null, body);
    }

    // ===== Emergency meeting logic =====

    public (bool Success, string? Error) TryCallEmergencyMeeting(Player caller,
        int maxMeetings, int cooldownMs)
    {
        if (caller.State != PlayerState.Alive)
            return (false, "Jsi mrtvý");

        // For example, with maxMeetings 1, a caller who has used one meeting is refused before the
        // cooldown is checked.
        if (caller.EmergencyMeetingsUsed >= maxMeetings)
            return (false, $"Vyčerpal jsi emergency meetingy ({maxMeetings})");

        // Each player has a separate cooldown, measured from that player's own last meeting and
        // not from any meeting in the game.
        if (caller.LastEmergencyMeetingTime.HasValue)
        {
            var elapsed = (DateTime.UtcNow - caller.LastEmergencyMeetingTime.Value).TotalMilliseconds;
            if (elapsed < cooldownMs)
            {
                var remaining = (cooldownMs - elapsed) / 1000;
                return (false, $"Cooldown: {remaining:F1}s");
            }
        }

        // The counters change only after every check has passed, so a refused call uses up
        // nothing.
        caller.EmergencyMeetingsUsed++;
        caller.LastEmergencyMeetingTime = DateTime.UtcNow;

        _logger.LogInformation("Emergency meeting: {Caller}", caller.ClientUuid);
        return (true, null);
    }

    // ===== Create meeting =====

    public Meeting StartMeeting(MeetingType type, string? callerId, Position meetingLocation,
        string? reportedBodyId, int arrivalBaseMs, int votingPhaseMs, int discussionPhaseMs)
    {
        var now = DateTime.UtcNow;
        // Worked timeline with arrivalBase 60000, safety margin 10000, discussion 30000 and voting
        // 60000: the arrival deadline is at +70 s, discussion ends at +90 s and voting ends at
        // +150 s. The margin moves only the arrival deadline. When discussionPhaseMs is 0,
        // DiscussionEndTime is null and voting opens at +60 s.
        return new Meeting
        {
            MeetingId = Guid.NewGuid().ToString("N")[..8],
            Type = type,
            CallerId = callerId,
            ReportedBodyId = reportedBodyId,
            MeetingLocation = meetingLocation,
            StartTime = now,
            ArrivalDeadline = now.AddMilliseconds(arrivalBaseMs + _config.ArrivalSafetyMarginMs),
            DiscussionEndTime = discussionPhaseMs > 0
                ? now.AddMilliseconds(arrivalBaseMs + discussionPhaseMs)
                : null,
            VotingEndTime = now.AddMilliseconds(arrivalBaseMs + discussionPhaseMs + votingPhaseMs)
        };
    }

    // ===== Check arrival =====

    public bool CheckPlayerArrival(Player player, Meeting meeting)
    {
        // Dead players never count as arrived.
        if (player.State != PlayerState.Alive)
            return false;

        var distance = player.Position.DistanceTo(meeting.MeetingLocation);
        var now = DateTime.UtcNow;

        // Zkontroluj deadline + tolerance
        var effectiveDeadline = meeting.ArrivalDeadline.AddMilliseconds(_config.AllowedLateMs);

        // Both conditions must hold at the moment of the call. A false result later on does not
        // remove an arrival that was already recorded.
        if (now <= effectiveDeadline && distance <= _config.MeetingArrivalRadiusM)
        {
            // TryCastVote reads this collection, so a player is allowed to vote only if this line
            // has run for them.
            meeting.ArrivedPlayers.Add(player.ClientUuid);
            return true;
        }

        return false;
    }

    // ===== Vote logic =====

    public (bool Success, string? Error) TryCastVote(Player voter, string? targetId,
        Meeting meeting, Dictionary<string, Player> players)
    {
        if (voter.State != PlayerState.Alive)
            return (false, "Jsi mrtvý");

        // A player who is alive but was never recorded as arrived cannot vote at all.
        if (!meeting.ArrivedPlayers.Contains(voter.ClientUuid))
            return (false, "Nedorazil jsi včas na meeting");

        var now = DateTime.UtcNow;

        // Zkontroluj fázi
        if (meeting.DiscussionEndTime.HasValue && now < meeting.DiscussionEndTime.Value)
            return (false, "Ještě probíhá diskuze");

        if (now > meeting.VotingEndTime)
            return (false, "Hlasování skončilo");

        // Rate-limit: max 1 změna za 2s
        if (meeting.Votes.ContainsKey(voter.ClientUuid) && meeting.LastVoteChangeTime.HasValue)
        {
            var elapsed = (now - meeting.LastVoteChangeTime!.Value).TotalMilliseconds;
            if (elapsed < 2000)
                return (false, "Příliš rychlá změna hlasu");
        }

        // Zkontroluj platnost targetu
        if (targetId == "SKIP") targetId = null; // "SKIP" je přeskočení, stejně jako null
        // Only a target that exists and is alive is accepted. Nothing prevents a player from
        // voting for themselves.
        if (targetId != null)
        {
            if (!players.TryGetValue(targetId, out var targetPlayer))
                return (false, "Neplatný cíl hlasu");
            if (targetPlayer.State != PlayerState.Alive)
                return (false, "Cíl je mrtvý");
        }

        // Writing to the key replaces any earlier vote by this voter, so each voter has at most
        // one vote counted.
        meeting.Votes[voter.ClientUuid] = targetId;
        meeting.LastVoteChangeTime = now;
        return (true, null);
    }

    // ===== Resolve voting =====

    public (string? EjectedPlayerId, bool IsDraw, Dictionary<string, int> Tally) ResolveVoting(
        Meeting meeting, Dictionary<string, Player> players, TiePolicy tiePolicy)
    {
        // Candidates enter the tally only when they receive at least one vote. Votes with a null
        // target count as skips.
        var tally = new Dictionary<string, int>();
        var skipVotes = 0;

        foreach (var (voterId, targetId) in meeting.Votes)
        {
            if (targetId == null)
            {
                skipVotes++;
            }
            else
            {
                tally.TryAdd(targetId, 0);
                tally[targetId]++;
            }
        }

        // Přidej SKIP jako virtuální klíč
        tally["__SKIP__"] = skipVotes;

        // The skip key is always present, so Max never runs on an empty tally. With no votes at
        // all, the only top entry is a skip with 0 votes, which leads into the tie branch.
        var maxVotes = tally.Values.Max();
        var topTargets = tally
            .Where(kv => kv.Value == maxVotes)
            .Select(kv => kv.Key)
            .ToList();

        // Entered on a real tie and also whenever skip shares or holds the top count. For example,
        // A=2 and skip=2 gives [A, __SKIP__]; under Random or EjectLowestId, A is ejected with
        // IsDraw true. If skip=3 and A=1, NoEject returns IsDraw false, but Random and
        // EjectLowestId return null with IsDraw true.
        if (topTargets.Count > 1 || topTargets.Contains("__SKIP__"))
        {
            // Tie handling
            switch (tiePolicy)
            {
                case TiePolicy.NoEject:
                    return (null, topTargets.Count > 1, tally);

                case TiePolicy.Random:
                    topTargets.Remove("__SKIP__");
                    if (topTargets.Count > 0)
                    {
                        // A new Random is created for each tie instead of using the shared field.
                        var rng = new Random();
                        var ejected = topTargets[rng.Next(topTargets.Count)];
                        return (ejected, true, tally);
                    }
                    return (null, true, tally);

                case TiePolicy.EjectLowestId:
                    topTargets.Remove("__SKIP__");
                    if (topTargets.Count > 0)
                    {
                        // Ordering uses the default string comparer; for example, with a tie
                        // between "b7" and "a9", "a9" is ejected.
                        var ejected = topTargets.OrderBy(id => id).First();
                        return (ejected, true, tally);
                    }
                    return (null, true, tally);

                default:
                    return (null, topTargets.Count > 1, tally);
            }
        }

        // Reached only when there is exactly one top entry and it is not the skip key.
        var winner = topTargets[0];
        if (winner == "__SKIP__")
            return (null, false, tally);

        return (winner, false, tally);
    }

    // ===== Eject =====

    public void EjectPlayer(Player player)
    {
        // Unlike TryKill, ejection creates no body, so the ejected player cannot be reported.
        player.State = PlayerState.Dead;
        _logger.LogInformation("Ejected: {Player}", player.ClientUuid);
    }

    // ===== Task logic =====

    public (bool Success, string? Error) TryCompleteTask(Player player, string taskId)
    {
        // There is no check that the player is alive, so dead crew can still complete their tasks.
        if (player.Role == PlayerRole.Impostor)
            return (false, "Impostoři nemohou dělat tasky");

        // A task must be in the player's own list; ids from other players are refused.
        var task = player.Tasks.FirstOrDefault(t => t.TaskId == taskId);
        if (task == null)
            return (false, "Tento task ti nepatří");

        if (player.CompletedTaskIds.Contains(taskId))
            return (false, "Task již dokončen");

        var distance = player.Position.DistanceTo(task.Location);
        // Completion is instant once the player is within TaskStartDistanceM; there is no progress
        // or duration.
        if (distance > _config.TaskStartDistanceM)
            return (false, $"Příliš daleko ({distance:F1}m, max {_config.TaskStartDistanceM}m)");

        player.CompletedTaskIds.Add(taskId);
        _logger.LogInformation("Task completed: {Player} dokončil {Task} na pozici {Pos} (vzdálenost {Dist:F1}m)",
            player.ClientUuid, task.Name, task.Location, distance);
        return (true, null);
    }

    // ===== Find nearest task for player =====

    public GameTask? FindNearestTask(Player player, double maxDistance)
    {
        // Skips completed tasks and tasks beyond maxDistance, then takes the closest one. Returns
        // null when none qualify.
        return player.Tasks
            .Where(t => !player.CompletedTaskIds.Contains(t.TaskId))
            .Where(t => player.Position.DistanceTo(t.Location) <= maxDistance)
            .OrderBy(t => player.Position.DistanceTo(t.Location))
            .FirstOrDefault();
    }

    // ===== Win conditions =====

    public (bool GameOver, string? Winner, string? Reason) CheckWinConditions(
        Dictionary<string, Player> players, List<GameTask> tasks)
    {
        var aliveCrew = players.Values.Count(p => p.State == PlayerState.Alive && p.Role == PlayerRole.Crew);
        var aliveImpostors = players.Values.Count(p => p.State == PlayerState.Alive && p.Role == PlayerRole.Impostor);

        // Impostor win: impostoři >= crew
        if (aliveImpostors >= aliveCrew && aliveImpostors > 0)
        {
            return (true, "Impostor", "Impostoři mají převahu");
        }

        // Crew win: všichni impostoři eliminováni
        if (aliveImpostors == 0)
        {
            return (true, "Crew", "Všichni impostoři eliminováni");
        }

        // Crew win: všichni crew dokončili všechny tasky
        var crewPlayers = players.Values.Where(p => p.Role == PlayerRole.Crew).ToList();
        var totalTasks = crewPlayers.Sum(p => p.Tasks.Count);
        var completedTasks = crewPlayers.Sum(p => p.CompletedTaskIds.Count);
        if (totalTasks > 0 && completedTasks >= totalTasks)
        {
            return (true, "Crew", "Všechny tasky dokončeny");
        }

        return (false, null, null);
    }

    // ===== Assign roles =====

    public void AssignRoles(List<Player> players, int impostorCount)
    {
        // With one player or none, everyone is set to crew and the per-game state is not reset.
        if (players.Count < 2)
        {
            // Debug mode: 1 hráč - crew
            foreach (var p in players)
                p.Role = PlayerRole.Crew;
            return;
        }

        // Max 1/3 hráčů jako impostoři
        var maxImpostors = Math.Max(1, players.Count / 3);
        impostorCount = Math.Min(impostorCount, maxImpostors);
        impostorCount = Math.Min(impostorCount, players.Count - 1); // min 1 crew

        // Shuffle
        var shuffled = players.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToList();

        for (int i = 0; i < players.Count; i++)
        {
            // The first impostorCount shuffled players become impostors. Every player's per-game
            // state is reset; the task lists themselves are kept, and only the completed ids are
            // cleared.
            shuffled[i].Role = i < impostorCount ? PlayerRole.Impostor : PlayerRole.Crew;
            shuffled[i].State = PlayerState.Alive;
            shuffled[i].EmergencyMeetingsUsed = 0;
            shuffled[i].LastEmergencyMeetingTime = null;
            shuffled[i].LastKillTime = null;
            shuffled[i].CompletedTaskIds.Clear();
            shuffled[i].CurrentTaskId = null;
        }

        _logger.LogInformation("Roles assigned: {ImpostorCount} impostorů z {TotalPlayers} hráčů",
            impostorCount, players.Count);
    }

    // ===== Generate tasks =====

    public List<GameTask> GenerateTasks(int count, Position center, double radius, MapData? mapData = null, int startIndex = 0)
    {
        var tasks = new List<GameTask>();
        var taskNames = new[] { "Opravit kabel", "Zkalibrovat senzor", "Stáhnout data", "Nabít baterii",
            "Vyčistit filtr", "Nastavit kompas", "Opravit antenu", "Zkontrolovat zásoby", "Otestovat reaktor" };

        List<Position> positions;

        // Map-based placement is used only when map data and the service are both present and
        // there are at least count reachable positions.
        if (mapData != null && _overpassService != null && mapData.ReachablePositions.Count >= count)
        {
            // Použij POI-based positions z map dat (preferováno)
            positions = _overpassService.GetPOIBasedPositions(mapData, count, _random);
            _logger.LogInformation("Generated {Count} positions for tasks using map data", positions.Count);
        }
        else
        {
            // Fallback na random positions
            positions = GenerateRandomPositions(count, center, radius, _random);
            _logger.LogDebug("Generated {Count} positions for tasks using random fallback", positions.Count);
        }

        // Bounded by positions.Count as well, so if fewer positions come back, fewer tasks are
        // created.
        for (int i = 0; i < count && i < positions.Count; i++)
        {
            // Numbering starts at startIndex, so separate batches get separate ids. Names cycle
            // through the nine entries; for example, startIndex 7 and i = 3 give "task_10" with
            // taskNames[1].
            var taskId = $"task_{startIndex + i}";
            var name = taskNames[(startIndex + i) % taskNames.Length];

            tasks.Add(new GameTask
            {
                TaskId = taskId,
                Name = name,
                Location = positions[i],
                Type = TaskType.Instant
            });
        }

        return tasks;
    }

    private List<Position> GenerateRandomPositions(int count, Position center, double radius, Random random)
    {
        var positions = new List<Position>();
        for (int i = 0; i < count; i++)
        {
            // Picks a uniform angle and a distance in [0, 0.8·radius), so points cluster toward
            // the center. Metres are converted to degrees at 111,000 m per degree of latitude. The
            // longitude step is widened by 1/cos(lat); at 50° latitude, one degree of longitude is
            // about 71,300 m.
            var angle = random.NextDouble() * 2 * Math.PI;
            var dist = random.NextDouble() * radius * 0.8;
            var lat = center.Lat + (dist / 111_000.0) * Math.Cos(angle);
            var lon = center.Lon + (dist / (111_000.0 * Math.Cos(center.Lat * Math.PI / 180))) * Math.Sin(angle);
            positions.Add(new Position(lat, lon));
        }
        return positions;
    }

    /// <summary>
    /// Generuje pozice pro repair stations (speciální místa odkud se opravují sabotáže)
    /// </summary>
    public List<Position> GenerateRepairStationPositions(int count, Position center, double radius, MapData? mapData = null)
    {
        List<Position> positions;

        // The map result is used only if it provides all count positions; otherwise the whole set
        // comes from the circle fallback. Stations are spaced at twice the minimum task spacing.
        if (mapData != null && _overpassService != null && mapData.ReachablePositions.Count >= count)
        {
            // Použij POI-based + distributed placement
            var distributed = _overpassService.GetDistributedReachablePositions(
                mapData, count, _random, _config.MinTaskSpacingMeters * 2.0);
            if (distributed.Count >= count)
            {
                _logger.LogInformation("Generated {Count} repair station positions using map data", distributed.Count);
                return distributed;
            }
        }

        // Fallback: kruh kolem centra
        positions = new List<Position>();
        // Places count stations evenly on a circle of 0.7·radius. For example, count 4 gives
        // angles of 0°, 90°, 180° and 270°, with 0° being due north of the center. A count of 0
        // gives an empty list.
        for (int i = 0; i < count; i++)
        {
            var angle = 2 * Math.PI * i / count;
            var dist = radius * 0.7;
            var lat = center.Lat + (dist * Math.Cos(angle)) / 111_000.0;
            var lon = center.Lon + (dist * Math.Sin(angle)) / (111_000.0 * Math.Cos(center.Lat * Math.PI / 180));
            positions.Add(new Position(lat, lon));
        }
        return positions;
    }
}
