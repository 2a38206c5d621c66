/*
 * Exercises GameLogic directly, without a server, using in-memory players, bodies and meetings.
 * The logic is built with a 10 m kill distance and a 30 s kill cooldown. Positions are offset
 * north of a fixed centre so distances follow from the latitude difference alone.
 */
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneZa.Server.Tests;

/// <summary>
/// GameLogic's rules: kills, votes and the end of the game.
/// </summary>
public class GameRulesTests
{
    private static readonly Position Center = new(50.0, 14.0);
    /// <summary>
    /// The kill distance is 10 m and the cooldown is 30000 ms. The distance and time values below
    /// are chosen against these two limits.
    /// </summary>
    private readonly GameLogic _logic = new(new ServerConfig { KillDistanceM = 10, KillCooldownMs = 30000 }, NullLogger.Instance);

    private static Player NewPlayer(string id, PlayerRole role, Position? position = null) =>
        new() { ClientUuid = id, DisplayName = id, Role = role, Position = position ?? Center };

    [Fact]
    public void Kill_needs_an_impostor_in_range_and_off_cooldown()
    {
        var impostor = NewPlayer("imp", PlayerRole.Impostor);
        // 0.00008° of latitude ≈ 8.9 m, which is inside 10 m; 0.0001° ≈ 11.1 m, which is outside
        // it.
        var near = NewPlayer("near", PlayerRole.Crew, new Position(Center.Lat + 0.00008, Center.Lon)); // ~9 m
        var far = NewPlayer("far", PlayerRole.Crew, new Position(Center.Lat + 0.0001, Center.Lon));   // ~11 m
        var players = new[] { impostor, near, far }.ToDictionary(p => p.ClientUuid);
        var bodies = new List<Body>();

        // Fails because the killer argument is a crewmate.
        Assert.False(_logic.TryKill(near, impostor, players, bodies).Success);
        // Fails on distance alone, since the impostor is not yet on cooldown.
        Assert.False(_logic.TryKill(impostor, far, players, bodies).Success);
        var (success, _, body) = _logic.TryKill(impostor, near, players, bodies);
        Assert.True(success);
        Assert.Equal(PlayerState.Dead, near.State);
        Assert.Equal(near.Position, body!.Location);

        // Moving the target onto the impostor leaves the cooldown as the only thing blocking the
        // kill.
        far.Position = Center;
        var (again, error, _) = _logic.TryKill(impostor, far, players, bodies);
        Assert.False(again);
        Assert.StartsWith("Cooldown", error);
        // Setting the last kill 30001 ms back puts it 1 ms past the cooldown, so the kill
        // succeeds.
        impostor.LastKillTime = DateTime.UtcNow.AddMilliseconds(-30001);
        Assert.True(_logic.TryKill(impostor, far, players, bodies).Success);
    }

    [Theory]
    [InlineData(TiePolicy.NoEject, null)]
    [InlineData(TiePolicy.EjectLowestId, "a")]
    public void Tied_vote_follows_the_tie_policy(TiePolicy policy, string? expected)
    {
        var meeting = new Meeting { MeetingId = "m", CallerId = "a" };
        meeting.Votes["a"] = "b";
        meeting.Votes["b"] = "a";
        // A null vote counts under the "__SKIP__" key of the tally.
        meeting.Votes["c"] = null!;

        // a and b have one vote each, so this is a tie. NoEject ejects nobody, while EjectLowestId
        // picks "a".
        var (ejected, wasTie, tally) = _logic.ResolveVoting(meeting, new Dictionary<string, Player>(), policy);

        Assert.Equal(expected, ejected);
        Assert.True(wasTie);
        Assert.Equal(1, tally["__SKIP__"]);
    }

    [Fact]
    public void Random_tie_policy_ejects_one_of_the_tied_and_a_clear_majority_is_ejected()
    {
        var meeting = new Meeting { MeetingId = "m", CallerId = "a" };
        meeting.Votes["a"] = "b";
        meeting.Votes["b"] = "a";
        Assert.Contains(_logic.ResolveVoting(meeting, new(), TiePolicy.Random).EjectedPlayerId, new[] { "a", "b" });

        // The third vote gives b 2 votes against 1, so b is ejected even under NoEject and wasTie
        // is false.
        meeting.Votes["c"] = "b";
        var (ejected, wasTie, _) = _logic.ResolveVoting(meeting, new(), TiePolicy.NoEject);
        Assert.Equal("b", ejected);
        Assert.False(wasTie);
    }

    [Fact]
    public void Win_conditions()
    {
        var impostor = NewPlayer("imp", PlayerRole.Impostor);
        var crew = NewPlayer("crew", PlayerRole.Crew);
        var players = new[] { impostor, crew }.ToDictionary(p => p.ClientUuid);
        crew.Tasks.Add(new GameTask { TaskId = "t", Name = "t" });
        var other = NewPlayer("other", PlayerRole.Crew);
        players[other.ClientUuid] = other;

        // The crewmate's one task is unfinished and both crewmates are alive, so the game is not
        // over. "other" has no tasks.
        Assert.False(_logic.CheckWinConditions(players, new()).GameOver);

        crew.CompletedTaskIds.Add("t");
        // Finishing the only assigned task wins for Crew, because "other" has no tasks that could
        // block it.
        Assert.Equal("Crew", _logic.CheckWinConditions(players, new()).Winner);

        crew.CompletedTaskIds.Clear();
        crew.State = PlayerState.Dead;
        // One alive impostor against one alive crewmate ends in an Impostor win.
        Assert.Equal("Impostor", _logic.CheckWinConditions(players, new()).Winner);

        // A kill that leaves no crewmate alive
        other.State = PlayerState.Dead;
        Assert.Equal("Impostor", _logic.CheckWinConditions(players, new()).Winner);

        impostor.State = PlayerState.Dead;
        other.State = PlayerState.Alive;
        // With no impostor alive, Crew wins while a crewmate is alive.
        Assert.Equal("Crew", _logic.CheckWinConditions(players, new()).Winner);
    }
}
