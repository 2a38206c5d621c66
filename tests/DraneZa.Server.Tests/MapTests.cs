/*
 * Tests the Overpass path against a local HTTP listener, FakeOverpass, that answers every request
 * with the fixed Response. ServerConfig.OverpassApiUrl points at it, OverpassService fetches and
 * parses the reply into MapData, and GameLogic or the lobby then uses that map. The fixture is
 * small enough to predict exact results: the reachable positions are just the footway's three
 * nodes, so tasks and repair stations must land on them, and the cafe is the only point of
 * interest. The last test runs a full TestServer with Overpass switched off and checks that no
 * query reaches the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DraneZa.Server;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneZa.Server.Tests;

/// <summary>
/// Map data: Overpass response to MapData, tasks on the map, the map in the lobby.
/// </summary>
public class MapTests
{
    // A footway 1-2-3 from the centre, a motorway 2-4, a path 5-6 cut off from both, a building and a cafe by node 2.
    private const string Response = """
        {"elements":[
          {"type":"way","id":10,"nodes":[1,2,3],"tags":{"highway":"footway"}},
          {"type":"way","id":11,"nodes":[2,4],"tags":{"highway":"motorway"}},
          {"type":"way","id":12,"nodes":[5,6],"tags":{"highway":"path"}},
          {"type":"way","id":13,"nodes":[7,8,9,7],"tags":{"building":"house"}},
          {"type":"node","id":20,"lat":50.00003,"lon":14.00101,"tags":{"amenity":"cafe","name":"Cafe"}},
          {"type":"node","id":1,"lat":50.0,"lon":14.0},{"type":"node","id":2,"lat":50.0,"lon":14.001},
          {"type":"node","id":3,"lat":50.0005,"lon":14.001},{"type":"node","id":4,"lat":50.0,"lon":14.002},
          {"type":"node","id":5,"lat":49.999,"lon":14.0},{"type":"node","id":6,"lat":49.999,"lon":14.0005},
          {"type":"node","id":7,"lat":50.0002,"lon":14.0002},{"type":"node","id":8,"lat":50.0002,"lon":14.0003},
          {"type":"node","id":9,"lat":50.0003,"lon":14.0003}
        ]}
        """;

    private static readonly Position Center = new(50.0, 14.0);
    /// <summary>
    /// The three nodes of way 10 (nodes 1, 2, 3), the only walkable way connected to the centre.
    /// </summary>
    private static readonly Position[] Footway = [new(50.0, 14.0), new(50.0, 14.001), new(50.0005, 14.001)];
    /// <summary>
    /// Coordinates of node 20, the cafe.
    /// </summary>
    private static readonly Position Cafe = new(50.00003, 14.00101);

    [Fact]
    public async Task Overpass_response_becomes_map_data()
    {
        using var overpass = new FakeOverpass();
        var map = await new OverpassService(overpass.Config(), NullLogger.Instance).FetchMapDataAsync(Center, 200);

        // The query holds an around filter with radius 200 and the centre written as 50,14, and
        // Single shows that exactly one request was made.
        Assert.Contains("(around:200,50,14)", Assert.Single(overpass.Queries));
        Assert.Single(map!.Buildings);
        // Pathway ids are "p_" followed by the way id; the footway is walkable and the motorway is
        // not.
        Assert.True(map.Pathways.Single(p => p.Id == "p_10").IsWalkable);
        Assert.False(map.Pathways.Single(p => p.Id == "p_11").IsWalkable);
        // Node 4 hangs only on the motorway and nodes 5–6 are cut off, so neither appears;
        // ToHashSet ignores order and duplicates.
        Assert.Equal(Footway.ToHashSet(), map.ReachablePositions.ToHashSet());
        var poi = Assert.Single(map.PointsOfInterest);
        // The amenity=cafe tag maps to FoodDrink.
        Assert.Equal((Cafe, MapPOIType.FoodDrink), (poi.Position, poi.PoiType));
    }

    [Fact]
    public async Task Tasks_and_repair_stations_land_on_the_map()
    {
        using var overpass = new FakeOverpass();
        var config = overpass.Config();
        var service = new OverpassService(config, NullLogger.Instance);
        var map = await service.FetchMapDataAsync(Center, 200);
        var logic = new GameLogic(config, NullLogger.Instance, service);

        var tasks = logic.GenerateTasks(3, Center, 200, map);

        // The first task goes to the cafe, the only point of interest; the rest fall on footway
        // nodes.
        Assert.Equal(Cafe, tasks[0].Location);
        Assert.All(tasks.Skip(1), t => Assert.Contains(t.Location, Footway));
        Assert.All(logic.GenerateRepairStationPositions(2, Center, 200, map), p => Assert.Contains(p, Footway));
    }

    [Fact]
    public async Task StartGame_keeps_the_map_in_the_lobby_state()
    {
        using var overpass = new FakeOverpass();
        // The tuple assignment turns Overpass on and points it at the fake listener in one
        // callback.
        using var harness = await new LobbyHarness(c => (c.OverpassEnabled, c.OverpassApiUrl) = (true, overpass.Config().OverpassApiUrl))
            .WithPlayersAsync("owner", "other");
        var lobby = harness.Lobby;

        // Calls HandleMessageAsync directly instead of going through SendForAckAsync.
        await lobby.HandleMessageAsync("owner", new StartGame());
        await harness.WaitForEventAsync("other", "MapDataReady");

        var state = lobby.GetLobbyState();
        // No player has sent MapDataReceived, so the phase is still Loading while the fetched map
        // is already kept in the state.
        Assert.Equal(GamePhase.Loading, state.Phase);
        Assert.True(state.MapDataReady);
        Assert.Single(state.MapData!.Buildings);
    }

    [Fact]
    public async Task StartGame_with_overpass_off_starts_without_a_map()
    {
        using var overpass = new FakeOverpass();
        var config = overpass.Config();
        // The URL still points at the fake, so any query that was sent would show up in Queries.
        config.OverpassEnabled = false;
        using var server = await TestServer.StartAsync(config);
        using var owner = await server.ConnectAsync("owner-uuid", "Owner");
        using var other = await server.ConnectAsync("other-uuid", "Other");
        await owner.SendAsync(new CreateLobby());
        var created = await owner.WaitForAsync<CreateLobbyResponse>();
        await other.SendAsync(new JoinLobby { JoinCode = created.JoinCode! });
        await other.WaitForAsync<JoinLobbyResponse>(r => r.Success);

        await owner.SendAsync(new StartGame());
        var ready = await owner.WaitForEventAsync("MapDataReady");
        // Over TCP the payload arrives as a JsonElement, and its mapData property is JSON null.
        Assert.Equal(JsonValueKind.Null, ((JsonElement)ready.Payload!).GetProperty("mapData").ValueKind);
        await owner.SendAsync(new MapDataReceived());
        await other.WaitForEventAsync("MapDataReady");
        await other.SendAsync(new MapDataReceived());
        // Once both players confirm the null map, the game starts as usual.
        await owner.WaitForEventAsync("GameStarted");
        Assert.Empty(overpass.Queries);
    }

    /// <summary>
    /// Serves Response to every POST on a free loopback port and keeps the queries it got.
    /// </summary>
    private sealed class FakeOverpass : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _url;
        public List<string> Queries { get; } = new();

        public FakeOverpass()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped and that port is given to
            // HttpListener, which takes a prefix URL rather than a port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // The serving loop runs in the background and is not awaited.
            _ = ServeAsync();
        }

        public ServerConfig Config() => new() { OverpassApiUrl = _url + "api/interpreter" };

        private async Task ServeAsync()
        {
            // Close in Dispose stops listening, which ends the loop.
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // The request body is URL-decoded, so assertions can match the query text
                // directly.
                var query = WebUtility.UrlDecode(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                // Queries is locked while being added to, because the loop runs apart from the
                // test.
                lock (Queries) Queries.Add(query);
                // The same Response is sent back whatever the query says.
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Response));
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
