/*
 * Runs sabotage in a three-player game whose timings ShortSabotage cuts down, so a test can wait
 * out cooldowns, blackouts, repair holds and the meltdown deadline in a few seconds. StartAsync
 * starts the game and splits the role map into the single impostor and the two crew members. Each
 * test then owns the harness and disposes it. The tests cover the comms blackout against
 * BroadcastPositions, meltdown repair at two stations, the meltdown deadline and the refusals of
 * StartSabotage.
 */
namespace DraneZa.Server.Tests;

/// <summary>
/// Sabotage and repair through LobbyActor, as Program joins it.
/// </summary>
public class SabotageTests
{
    private static void ShortSabotage(ServerConfig config)
    {
        // Milliseconds: 400 cooldown, 600 blackout, 2500 until meltdown, 300 hold at a repair
        // station.
        config.SabotageCooldownMs = 400;
        config.CommsBlackoutDurationMs = 600;
        config.CriticalMeltdownDeadlineMs = 2500;
        config.RepairStationHoldMs = 300;
    }

    /// <summary>
    /// Returns the harness undisposed; the caller disposes it.
    /// </summary>
    private static async Task<(LobbyHarness Harness, string Impostor, List<string> Crew)> StartAsync()
    {
        var harness = await new LobbyHarness(ShortSabotage).WithPlayersAsync("p1", "p2", "p3");
        var roles = await harness.StartGameAsync();
        var impostor = roles.Single(r => r.Value.Role == PlayerRole.Impostor).Key;
        return (harness, impostor, roles.Keys.Where(p => p != impostor).ToList());
    }

    [Fact]
    public async Task Comms_blackout_blocks_position_broadcasts_until_it_expires()
    {
        var (harness, impostor, crew) = await StartAsync();
        using var _ = harness;

        Assert.True((await harness.SendForAckAsync(impostor, new StartSabotage { SabotageType = SabotageType.CommsBlackout })).Success);
        await harness.WaitForEventAsync(crew[0], "SabotageStarted");
        Assert.True(harness.Lobby.IsCommsBlocked());

        // Calls BroadcastPositions directly instead of waiting for a tick.
        harness.Lobby.BroadcastPositions();
        await harness.SendAsync(crew[0], new Ping());
        // The filter accepts whichever of Pong or PositionBroadcast comes first, so receiving Pong
        // shows that no broadcast went out during the blackout.
        Assert.IsType<Pong>(await harness.WaitForAsync<Message>(crew[0], m => m is Pong or PositionBroadcast));

        // SabotageExpired arrives once the 600 ms blackout has run out.
        await harness.WaitForEventAsync(crew[0], "SabotageExpired");
        Assert.False(harness.Lobby.IsCommsBlocked());
        harness.Lobby.BroadcastPositions();
        await harness.WaitForAsync<PositionBroadcast>(crew[0]);
    }

    [Fact]
    public async Task Meltdown_is_repaired_at_both_stations_together()
    {
        var (harness, impostor, crew) = await StartAsync();
        using var _ = harness;

        await harness.SendForAckAsync(impostor, new StartSabotage { SabotageType = SabotageType.CriticalMeltdown });
        var started = (SabotageStartedPayload)(await harness.WaitForEventAsync(crew[0], "SabotageStarted")).Payload!;
        Assert.Equal(2, started.RepairStations.Count);

        // A repair that is stopped does not count
        await harness.MoveAsync(crew[0], started.RepairStations[0].Location);
        Assert.True((await harness.SendForAckAsync(crew[0], new ActivateRepairStation { StationId = started.RepairStations[0].StationId })).Success);
        // Deactivating straight after activating stops the repair before the 300 ms hold.
        Assert.True((await harness.SendForAckAsync(crew[0], new DeactivateRepairStation { StationId = started.RepairStations[0].StationId })).Success);
        await harness.WaitForEventAsync(crew[1], "RepairStopped");

        await harness.MoveAsync(crew[1], started.RepairStations[1].Location);
        // Zip pairs crew[0] with station 0, where it already stands, and crew[1] with station 1.
        foreach (var (player, station) in crew.Zip(started.RepairStations))
            Assert.True((await harness.SendForAckAsync(player, new ActivateRepairStation { StationId = station.StationId })).Success);
        await harness.WaitForEventAsync(impostor, "RepairStarted");
        await harness.WaitForEventAsync(impostor, "RepairProgress");
        // Repair finishes once both stations are held together for the hold time.
        var repaired = (SabotageRepairedPayload)(await harness.WaitForEventAsync(impostor, "SabotageRepaired")).Payload!;
        // Order() makes the check independent of the order of RepairerIds.
        Assert.Equal(crew.Order(), repaired.RepairerIds.Order());
        Assert.False(harness.Lobby.IsMeltdownActive());
    }

    [Fact]
    public async Task Meltdown_deadline_passing_is_an_impostor_win()
    {
        var (harness, impostor, crew) = await StartAsync();
        using var _ = harness;

        await harness.SendForAckAsync(impostor, new StartSabotage { SabotageType = SabotageType.CriticalMeltdown });
        // Nobody repairs, so after the 2500 ms deadline the meltdown fires and the game ends.
        await harness.WaitForEventAsync(crew[0], "SabotageMeltdown");
        var ended = (GameEndedPayload)(await harness.WaitForEventAsync(crew[0], "GameEnded")).Payload!;
        Assert.Equal("Impostor", ended.WinningFaction);
    }

    [Fact]
    public async Task Sabotage_is_refused_for_crew_during_cooldown_and_while_another_is_active()
    {
        var (harness, impostor, crew) = await StartAsync();
        using var _ = harness;
        var comms = new StartSabotage { SabotageType = SabotageType.CommsBlackout };

        // A crew member cannot sabotage.
        Assert.False((await harness.SendForAckAsync(crew[0], comms)).Success);

        Assert.True((await harness.SendForAckAsync(impostor, comms)).Success);
        var cooldown = await harness.SendForAckAsync(impostor, new StartSabotage { SabotageType = SabotageType.CriticalMeltdown });
        // StartsWith, because the error text goes on after this prefix.
        Assert.StartsWith("Sabotáž na cooldownu", cooldown.Error);

        // 450 ms is past the 400 ms cooldown but inside the 600 ms blackout, so the refusal now
        // comes from the running sabotage.
        await Task.Delay(450);
        var active = await harness.SendForAckAsync(impostor, new StartSabotage { SabotageType = SabotageType.CriticalMeltdown });
        Assert.Equal("Již probíhá jiná sabotáž", active.Error);
    }
}
