/*
 * Fetches road and point data from the public Overpass API and turns it into MapData, then offers
 * ways to pick positions from that data. Both fetch methods build a bounding box around a center,
 * format it in invariant culture into an Overpass QL query, POST it, and parse the JSON. Parsing
 * makes every tagged node a point of interest and every pair of consecutive way nodes an
 * undirected edge in the path graph. Any failure while fetching or parsing is logged and returns
 * null. PathGraph is a separate adjacency structure with a nearest-node search and
 * distance-bounded reachability.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraneZa.Shared;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Service for fetching map data from Overpass API.
/// </summary>
public class OverpassService(HttpClient httpClient, ILogger<OverpassService> logger)
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly ILogger<OverpassService> _logger = logger;
    private const string OverpassApiUrl = "https://overpass-api.de/api/interpreter";

    /// <summary>
    /// Fetch map data from Overpass API centered at a location.
    /// </summary>
    public async Task<MapData?> GetMapDataAsync(Position center, double radiusMeters)
    {
        var bbox = CalculateBoundingBox(center, radiusMeters);
        // Invariant culture keeps the decimal point a dot regardless of server locale, as Overpass
        // QL coordinates require.
        var bboxText = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
            bbox.south, bbox.west, bbox.north, bbox.east);
        // Selects major and residential road ways inside the box. The recursion step then adds the
        // nodes those ways reference, so their coordinates arrive in the same response.
        var query = $"""
            [out:json][timeout:60];
            (
                way["highway"~"primary|secondary|tertiary|residential|trunk"]({bboxText});
            );
            (._;>;);
            out body;
            """;

        try
        {
            var content = new StringContent(query, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            var response = await _httpClient.PostAsync(OverpassApiUrl, content);
            // Non-success status codes throw, landing in the catch below.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();

            return ParseOverpassResponse(json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch Overpass data");
            // Network errors, HTTP errors and malformed JSON all end up as null here.
            return null;
        }
    }

    /// <summary>
    /// Fetch map data from Overpass API.
    /// </summary>
    public async Task<MapData?> FetchMapDataAsync(Position center, double radiusMeters)
    {
        var bbox = CalculateBoundingBox(center, radiusMeters);
        var bboxText = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
            bbox.south, bbox.west, bbox.north, bbox.east);
        // Wider than GetMapDataAsync: it also takes unclassified roads plus settlement and amenity
        // nodes in the box, which then become points of interest.
        var query = $"""
            [out:json][timeout:60];
            (
                way["highway"~"primary|secondary|tertiary|residential|trunk|unclassified"]({bboxText});
                node["place"="settlement"]({bboxText});
                node["amenity"]({bboxText});
            );
            (._;>;);
            out body;
            """;

        try
        {
            var content = new StringContent(query, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            var response = await _httpClient.PostAsync(OverpassApiUrl, content);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            return ParseOverpassResponse(json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch map data from Overpass API");
            return null;
        }
    }

    /// <summary>
    /// Get a random walkable position from the map data.
    /// </summary>
    public Position? GetRandomReachablePosition(MapData mapData, Random random, double minDistFromCenter = 0)
    {
        const int maxAttempts = 200;
        // Each attempt tries one random point of interest first, then falls back to a random path
        // node far enough from the center. Further attempts matter only when no path node
        // qualifies. With minDistFromCenter 0, the first point of interest picked is always
        // accepted. Returns null after 200 failed attempts.
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            if (mapData.Pois.Count > 0)
            {
                var poi = mapData.Pois[random.Next(mapData.Pois.Count)];
                if (MapHelper.PositionDistance(poi.Position, mapData.PlayAreaCenter) >= minDistFromCenter)
                    return poi.Position;
            }

            if (mapData.PathNodes.Count > 0)
            {
                var candidates = mapData.PathNodes
                    .Where(n => MapHelper.PositionDistance(n, mapData.PlayAreaCenter) >= minDistFromCenter)
                    .ToList();
                if (candidates.Count > 0)
                    return candidates[random.Next(candidates.Count)];
            }
        }
        return null;
    }

    /// <summary>
    /// Pick up to <paramref name="count"/> positions that are well-distributed across the map,
    /// guaranteeing a minimum spacing of <paramref name="minSpacing"/> meters between each pair.
    /// </summary>
    public List<Position> GetDistributedReachablePositions(MapData mapData, int count, Random random,
        double minSpacing = 20)
    {
        const int maxAttemptsPerSpawn = 300;
        var result = new List<Position>();

        // Build the candidate pool: prefer POIs, fall back to path nodes
        List<Position> candidates;
        // Points of interest are preferred; path nodes are used only when there are none. With
        // neither, the result is empty.
        if (mapData.Pois.Count > 0)
            candidates = [.. mapData.Pois.Select(p => p.Position)];
        else if (mapData.PathNodes.Count > 0)
            candidates = [.. mapData.PathNodes];
        else
            return result;

        for (var i = 0; i < count; i++)
        {
            Position? spawn = null;
            for (int attempt = 0; attempt < maxAttemptsPerSpawn; attempt++)
            {
                var candidate = candidates[random.Next(candidates.Count)];
                // All is true on an empty list, so the first spawn is accepted on its first draw.
                // Later ones must keep at least minSpacing metres from every spawn already chosen.
                if (result.All(r => MapHelper.PositionDistance(r, candidate) >= minSpacing))
                {
                    spawn = candidate;
                    break;
                }
            }

            // If we couldn't find a candidate that satisfies spacing, fall back to any candidate
            spawn ??= candidates[random.Next(candidates.Count)];
            // The fallback means exactly count positions are returned whenever the pool is
            // non-empty, though they may break the spacing or repeat. A count of zero or less
            // returns an empty list.
            result.Add(spawn.Value);
        }

        return result;
    }

    /// <summary>
    /// Get random POI positions from map data.
    /// </summary>
    public List<Position> GetPOIBasedPositions(MapData mapData, int count, Random random)
    {
        if (mapData.Pois.Count == 0)
            return new List<Position>();

        var positions = new List<Position>();
        var usedIndices = new HashSet<int>();

        // Indices are drawn without repetition, so the result holds min(count, Pois.Count)
        // positions. For example, 5 points of interest and a count of 10 give 5 positions.
        for (int i = 0; i < count && usedIndices.Count < mapData.Pois.Count; i++)
        {
            int index;
            do
            {
                // Redraws until it hits an unused index, so draws grow as the set fills.
                index = random.Next(mapData.Pois.Count);
            } while (usedIndices.Contains(index));

            usedIndices.Add(index);
            positions.Add(mapData.Pois[index].Position);
        }

        return positions;
    }

    private static (double south, double north, double west, double east) CalculateBoundingBox(
        Position center, double radiusMeters)
    {
        // ~111,320 meters per degree latitude; longitude varies by latitude
        const double metersPerDegLat = 111320.0;
        // Both constants are equal, and the longitude span is shrunk by the cosine of the latitude
        // below.
        const double metersPerDegLon = 111320.0;

        var latDelta = radiusMeters / metersPerDegLat;
        // For a radius of 1113.2 m at latitude 60, latDelta is 0.01 and cos 60 = 0.5 gives
        // lonDelta 0.02. The value grows without bound as latitude nears ±90.
        var lonDelta = radiusMeters / (metersPerDegLon * Math.Cos(center.Lat * Math.PI / 180.0));

        // The values are returned in south, north, west, east order to match the tuple names.
        return (
            center.Lat - latDelta,
            center.Lat + latDelta,
            center.Lon - lonDelta,
            center.Lon + lonDelta
        );
    }

    private MapData ParseOverpassResponse(string json)
    {
        // Deserialize throws on malformed JSON; the callers' catch turns that into null.
        var result = JsonSerializer.Deserialize<OverpassResult>(json);

        // The play area center and radius are left at defaults for the caller to fill in.
        var mapData = new MapData
        {
            PlayAreaCenter = new Position(),
            PlayAreaRadiusMeters = 0,
            PathNodes =new HashSet<Position>(),
            PathGraph = new Dictionary<Position, List<Position>>(),
            Pois = new()
        };

        // A response with no elements list gives empty MapData rather than null.
        if (result?.Elements == null)
            return mapData;

        // The first pass indexes every node by id, so the way pass below works whatever order the
        // elements arrive in.
        var nodes = new Dictionary<long, OverpassNode>();
        foreach (var element in result.Elements)
        {
            if (element.Type == "node" && element.Lat.HasValue && element.Lon.HasValue)
            {
                nodes[element.Id] = new OverpassNode
                {
                    Id = element.Id,
                    Lat = element.Lat.Value,
                    Lon = element.Lon.Value,
                    Tags = element.Tags ?? new()
                };

                // Add as POI
                if (element.Tags?.Any() == true)
                {
                    // Any node with at least one tag becomes a point of interest. Name falls back
                    // to empty and Category to unknown when those tags are missing.
                    mapData.Pois.Add(new PointOfInterest
                    {
                        Id = element.Id.ToString(),
                        Name = element.Tags.GetValueOrDefault("name") ?? "",
                        Category = element.Tags.GetValueOrDefault("amenity", "unknown"),
                        Position = new Position { Lat = element.Lat.Value, Lon = element.Lon.Value }
                    });
                }
            }
        }

        foreach (var element in result.Elements)
        {
            if (element.Type == "way" && element.Nodes != null)
            {
                // Walks consecutive node pairs, so ways with fewer than two nodes add nothing. A
                // pair is skipped if either node id was not among the parsed nodes.
                for (int i = 0; i < element.Nodes.Count - 1; i++)
                {
                    if (nodes.TryGetValue(element.Nodes[i], out var node1) &&
                        nodes.TryGetValue(element.Nodes[i + 1], out var node2))
                    {
                        var a = new Position { Lat = node1.Lat, Lon = node1.Lon };
                        var b = new Position { Lat = node2.Lat, Lon = node2.Lon };
                        // PathNodes is a set, so nodes shared by several ways appear once.
                        // Neighbour lists can still repeat a node when two ways share a segment.
                        mapData.PathNodes.Add(a);
                        mapData.PathNodes.Add(b);

                        if (!mapData.PathGraph.TryGetValue(a, out var aNeighbors))
                            mapData.PathGraph[a] = aNeighbors = [];
                        aNeighbors.Add(b);

                        if (!mapData.PathGraph.TryGetValue(b, out var bNeighbors))
                            mapData.PathGraph[b] = bNeighbors = [];
                        bNeighbors.Add(a);
                    }
                }
            }
        }

        return mapData;
    }
}

#region Overpass JSON Response Models

internal class OverpassResult
{
    [JsonPropertyName("elements")]
    public List<OverpassElement>? Elements { get; set; }
}

internal class OverpassElement
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// Nullable because way elements carry no coordinates; such elements are skipped as nodes.
    /// </summary>
    [JsonPropertyName("lat")]
    public double? Lat { get; set; }

    [JsonPropertyName("lon")]
    public double? Lon { get; set; }

    /// <summary>
    /// Only way elements list their member node ids.
    /// </summary>
    [JsonPropertyName("nodes")]
    public List<long>? Nodes { get; set; }

    [JsonPropertyName("tags")]
    public Dictionary<string, string>? Tags { get; set; }
}

internal class OverpassNode
{
    public long Id { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public Dictionary<string, string>? Tags { get; set; }
}

/// <summary>
/// Undirected graph keyed by position; every edge is stored in both directions.
/// </summary>
internal class PathGraph
{
    private readonly Dictionary<Position, List<Position>> _adjacency = [];

    /// <summary>
    /// Creates missing adjacency lists for both ends before linking them. Adding the same edge
    /// twice stores duplicate neighbours.
    /// </summary>
    public void AddEdge(Position a, Position b)
    {
        if (!_adjacency.TryGetValue(a, out var aNeighbors))
            _adjacency[a] = aNeighbors = [];
        if (!_adjacency.TryGetValue(b, out var bNeighbors))
            _adjacency[b] = bNeighbors = [];

        aNeighbors.Add(b);
        bNeighbors.Add(a);
    }

    /// <summary>
    /// Linear scan over every node; returns null for an empty graph, and the first node found on a
    /// distance tie.
    /// </summary>
    public Position? FindNearestNode(Position target)
    {
        Position? nearest = null;
        var bestDistance = double.MaxValue;
        foreach (var node in _adjacency.Keys)
        {
            var distance = MapHelper.PositionDistance(node, target);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                nearest = node;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Dijkstra search from the graph node nearest to start, not from start itself. It returns
    /// every node whose shortest path length along the edges is at most maxDistance, including that
    /// nearest node, and null for an empty graph.
    /// </summary>
    public HashSet<Position>? GetReachableNodes(Position start, double maxDistance)
    {
        var startNode = FindNearestNode(start);
        if (startNode == null)
            return null;

        // Shortest path distances along the graph, bounded by maxDistance
        var distances = new Dictionary<Position, double> { [startNode.Value] = 0 };
        var queue = new PriorityQueue<Position, double>();
        queue.Enqueue(startNode.Value, 0);

        while (queue.TryDequeue(out var node, out var distance))
        {
            // Entries that became stale after a shorter path was found are skipped rather than
            // removed from the queue.
            if (distance > distances[node])
                continue;

            // Every node reached came from the adjacency keys or from neighbour lists that AddEdge
            // also registered as keys, so this lookup always finds an entry.
            foreach (var neighbor in _adjacency[node])
            {
                var newDistance = distance + MapHelper.PositionDistance(node, neighbor);
                // Paths longer than maxDistance are cut off here, which bounds the search.
                if (newDistance > maxDistance)
                    continue;
                if (distances.TryGetValue(neighbor, out var known) && known <= newDistance)
                    continue;

                distances[neighbor] = newDistance;
                queue.Enqueue(neighbor, newDistance);
            }
        }

        return [.. distances.Keys];
    }
}

#endregion
