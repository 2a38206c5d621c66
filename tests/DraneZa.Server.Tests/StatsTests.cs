/*
 * Plays one game through TestServer and then reads the HTTP stats API: one task and one empty
 * emergency meeting, then a kill, a report and a vote that ejects the impostor. The per-player
 * stats and the leaderboard must reflect exactly those actions. The second test fills Stats
 * directly through a LobbyHarness to check leaderboard ordering with an unknown sortBy, then
 * checks the 404 for an unknown player.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DraneZa.GameClient;

namespace DraneZa.Server.Tests;

/// <summary>
/// The HTTP stats API after games played through the running server.
/// </summary>
public class StatsTests
{
    [Fact]
    public async Task Game_played_through_the_server_shows_in_player_stats_and_leaderboard()
    {
        // Short arrival and meeting phases keep the game quick, and no kill cooldown lets the
        // impostor kill right after the first meeting.
        using var server = await TestServer.StartAsync(new ServerConfig
        {
            OverpassEnabled = false, ArrivalBaseMs = 300, DiscussionPhaseMs = 300, VotingPhaseMs = 900, KillCooldownMs = 0
        });
        var clients = new Dictionary<string, GameConnection>();
        try
        {
            foreach (var name in new[] { "p1", "p2", "p3", "p4" })
                clients[name] = await server.ConnectAsync(name, name);
            // One task per crew member.
            await clients["p1"].SendAsync(new CreateLobby { PlayAreaRadius = 5, TaskCount = 1 });
            var code = (await clients["p1"].WaitForAsync<CreateLobbyResponse>()).JoinCode!;
            foreach (var client in clients.Values.Skip(1))
            {
                await client.SendAsync(new JoinLobby { JoinCode = code });
                await client.WaitForAsync<JoinLobbyResponse>();
            }
            await clients["p1"].SendAsync(new StartGame());
            foreach (var client in clients.Values)
            {
                await client.WaitForEventAsync("MapDataReady");
                await client.SendAsync(new MapDataReceived());
            }
            var roles = new Dictionary<string, JsonElement>();
            foreach (var (name, client) in clients)
                roles[name] = (JsonElement)(await client.WaitForEventAsync("RoleAssigned")).Payload!;
            var impostor = roles.Single(r => r.Value.GetProperty("role").GetString() == "Impostor").Key;
            var crewIds = clients.Keys.Where(p => p != impostor).ToList();
            var crew = crewIds.Select(p => clients[p]).ToList();

            // A task, then an emergency meeting with no votes
            var task = roles[crewIds[2]].GetProperty("tasks")[0];
            await crew[2].SendAsync(new UpdatePosition { Position = task.GetProperty("location").Deserialize<Position>(JsonOptions.Default)! });
            await crew[2].SendAsync(new TaskComplete { TaskId = task.GetProperty("taskId").GetString()! });
            await crew[2].WaitForEventAsync("TaskCompleted");
            await crew[2].SendAsync(new CallEmergencyMeeting());
            // Nobody votes, so the meeting ends when voting time runs out.
            await crew[2].WaitForEventAsync("VotingClosed");

            // A kill, the body reported, the impostor voted out
            await clients[impostor].SendAsync(new KillAttempt { TargetClientUuid = crewIds[0] });
            var killed = (JsonElement)(await crew[1].WaitForEventAsync("PlayerKilled")).Payload!;
            await crew[1].SendAsync(new ReportBody { BodyId = killed.GetProperty("bodyId").GetString()! });
            var meeting = (JsonElement)(await crew[1].WaitForEventAsync("MeetingStarted")).Payload!;
            await Task.Delay(meeting.GetProperty("discussionEndTime").GetDateTime() - DateTime.UtcNow + TimeSpan.FromMilliseconds(100));
            // crew[1] and crew[2] vote for the impostor, and the impostor does not vote, which is
            // enough to eject it.
            foreach (var voter in crew.Skip(1))
                await voter.SendAsync(new CastVote { TargetClientUuid = impostor });
            await crew[1].WaitForEventAsync("GameEnded");
            // The Ping/Pong round trip after GameEnded comes before the stats are read over HTTP.
            await crew[1].SendAsync(new Ping());
            await crew[1].WaitForAsync<Pong>();

            var health = await server.Http.GetFromJsonAsync<JsonElement>("health");
            Assert.Equal("ok", health.GetProperty("status").GetString());
            // All four clients are still connected.
            Assert.Equal(4, health.GetProperty("players").GetInt32());

            async Task<JsonElement> Stats(string uuid) => await server.Http.GetFromJsonAsync<JsonElement>($"stats/{uuid}");
            int Get(JsonElement stats, string name) => stats.GetProperty(name).GetInt32();
            var imp = await Stats(impostor);
            // Stats in order: one game, played as impostor, no impostor win, one kill, voted out
            // once.
            Assert.Equal((1, 1, 0, 1, 1), (Get(imp, "totalGames"), Get(imp, "gamesAsImpostor"), Get(imp, "impostorWins"), Get(imp, "kills"), Get(imp, "timesVotedOut")));
            Assert.InRange(Get(imp, "playtimeSeconds"), 1, 60);
            var dead = await Stats(crewIds[0]);
            // The victim is counted in the crew win and has one death.
            Assert.Equal((1, 1, 1), (Get(dead, "gamesAsCrew"), Get(dead, "crewWins"), Get(dead, "deaths")));
            var reporter = await Stats(crewIds[1]);
            Assert.Equal((1, 1), (Get(reporter, "bodiesReported"), Get(reporter, "successfulVotes")));
            var worker = await Stats(crewIds[2]);
            Assert.Equal((1, 1, 1), (Get(worker, "tasksCompleted"), Get(worker, "emergenciesCalled"), Get(worker, "successfulVotes")));

            // Sorted by total_kills with limit 1, only the impostor's entry comes back.
            var topKiller = await server.Http.GetFromJsonAsync<JsonElement[]>("stats/leaderboard?sortBy=total_kills&limit=1");
            Assert.Equal(impostor, Assert.Single(topKiller!).GetProperty("clientUuid").GetString());
        }
        finally
        {
            foreach (var client in clients.Values) client.Dispose();
        }
    }

    [Fact]
    public async Task Unknown_player_is_404_and_unknown_sortBy_falls_back_to_total_games()
    {
        using var harness = new LobbyHarness();
        harness.Stats.EnsurePlayerExists("once", "Once");
        harness.Stats.EnsurePlayerExists("twice", "Twice");
        // "once" plays one game and "twice" plays two.
        foreach (var games in new[] { new[] { "once", "twice" }, new[] { "twice" } })
            harness.Stats.RecordGameEnd(new GameEndStats { Players = games.Select(p => new PlayerGameStats { ClientUuid = p }).ToList() });
        // An unrecognised sortBy still returns players ordered by total games: twice (2) before
        // once (1).
        Assert.Equal(new[] { "twice", "once" }, harness.Stats.GetLeaderboard("no_such_column; DROP TABLE player_stats").Select(s => s.ClientUuid));

        using var server = await TestServer.StartAsync();
        var response = await server.Http.GetAsync("stats/nobody");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
