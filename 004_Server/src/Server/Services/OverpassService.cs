/*
 * Fetches OpenStreetMap features around a point from an Overpass endpoint and turns them into a
 * MapData of buildings, pathways, park areas and points of interest, plus a set of positions
 * reachable on foot. GetMapDataAsync checks an in-memory cache and, on a miss, calls
 * FetchMapDataAsync, which posts the query from BuildOverpassQuery, deserializes the JSON into
 * OverpassResult and hands it to ProcessOverpassResult. Processing sorts ways and nodes by their
 * tags, then BuildReachabilityData uses PathGraph to flood-fill the walkable points connected to
 * the point nearest the center. The public position pickers only read a finished MapData, so they
 * depend on ReachablePositions having been filled by this pipeline.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Service for querying OpenStreetMap data via Overpass API
/// </summary>
public class OverpassService
{
    private readonly ServerConfig _config;
    private readonly ILogger _logger;
    /// <summary>
    /// One client per service instance, with its timeout taken from the same config value that is
    /// written into the query's own timeout setting.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Shared by all callers of GetMapDataAsync and keyed by rounded center and radius; entries
    /// have no expiry and are only dropped by the size cap below.
    /// </summary>
    private readonly ConcurrentDictionary<string, MapData> _cache = new();

    public OverpassService(ServerConfig config, ILogger logger)
    {
        _config = config;
        _logger = logger;
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(config.OverpassTimeoutSec)
        };
    }

    /// <summary>
    /// Get map data for an area around a center position
    /// </summary>
    public async Task<MapData?> GetMapDataAsync(Position center, double radiusMeters)
    {
        // Create cache key based on rounded position and radius
        string cacheKey = $"{center.Lat:F5}_{center.Lon:F5}_{radiusMeters:F0}";
        
        // Check cache first
        if (_cache.TryGetValue(cacheKey, out var cached))
        {
            // The cached MapData object itself is returned, so every caller that hits the same key
            // shares one instance.
            _logger.LogDebug("Map data cache hit for {CacheKey}", cacheKey);
            return cached;
        }

        try
        {
            // Any exception from the HTTP call or JSON parsing ends up in the catch below, so
            // callers see null rather than an exception; two concurrent misses on one key both
            // fetch, and the later write wins.
            var mapData = await FetchMapDataAsync(center, radiusMeters);
            
            if (mapData != null)
            {
                // Add to cache
                _cache[cacheKey] = mapData;
                
                // Cleanup old cache entries if needed
                if (_cache.Count > _config.OverpassCacheMaxEntries)
                {
                    // The evicted entry is whichever key the dictionary enumerates first, and only
                    // one entry is removed per insert.
                    var oldest = _cache.Keys.First();
                    _cache.TryRemove(oldest, out _);
                }
            }
            
            return mapData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch Overpass data for {Center}, radius {Radius}m", 
                center, radiusMeters);
            // Failed fetches are not cached, so the next call for the same area tries the network
            // again.
            return null;
        }
    }

    /// <summary>
    /// Fetch map data from Overpass API
    /// </summary>
    public async Task<MapData?> FetchMapDataAsync(Position center, double radiusMeters)
    {
        // Public and uncached: calling this directly always hits the Overpass endpoint.
        string query = BuildOverpassQuery(center, radiusMeters);
        
        _logger.LogInformation("Fetching Overpass data for center {Center}, radius {Radius}m", 
            center, radiusMeters);
        
        // Overpass expects the query text in a form field named "data".
        var response = await _httpClient.PostAsync(
            _config.OverpassApiUrl,
            new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("data", query) })
        );
        
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Overpass API returned {StatusCode}: {Content}", 
                response.StatusCode, await response.Content.ReadAsStringAsync());
            return null;
        }
        
        string json = await response.Content.ReadAsStringAsync();
        // The JsonPropertyName attributes on the parse classes set the names explicitly, so the
        // camel-case policy does not decide how these fields are matched.
        var result = JsonSerializer.Deserialize<OverpassResult>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        
        if (result == null)
        {
            _logger.LogError("Failed to parse Overpass response");
            return null;
        }

        return ProcessOverpassResult(result, center, radiusMeters);
    }

    /// <summary>
    /// FormattableString.Invariant keeps the decimal point in coordinates and radius whatever the
    /// current culture is; the final "&gt;; out skel qt;" recurses down to the nodes of matched
    /// ways and outputs them without tags, which is where way geometry comes from.
    /// </summary>
    private string BuildOverpassQuery(Position center, double radiusMeters)
    {
        // Build an Overpass QL query to get walkable paths, buildings, and POIs
        return FormattableString.Invariant($@"
[out:json][timeout:{_config.OverpassTimeoutSec}];
(
  // Walkable ways (roads, paths, sidewalks)
  way[""highway""~""footway|path|pedestrian|steps|track|residential|tertiary|secondary|primary|service|living_street|cycleway|bridleway""]
    (around:{radiusMeters},{center.Lat},{center.Lon});
  
  // Buildings
  way[""building""]
    (around:{radiusMeters},{center.Lat},{center.Lon});
  relation[""building""]
    (around:{radiusMeters},{center.Lat},{center.Lon});
  
  // Interesting POIs for task placement
  node[""amenity""]
    (around:{radiusMeters},{center.Lat},{center.Lon});
  way[""amenity""]
    (around:{radiusMeters},{center.Lat},{center.Lon});
  
  // Parks and green areas
  way[""leisure""~""park|playground|garden""]
    (around:{radiusMeters},{center.Lat},{center.Lon});
  relation[""leisure""~""park|playground|garden""]
    (around:{radiusMeters},{center.Lat},{center.Lon});
);
out body;
>;
out skel qt;
");
    }

    /// <summary>
    /// Way geometry is rebuilt from separate node elements, so every node must be indexed before
    /// any way is read; output ids get prefixes b_, p_, a_ and poi_ by kind.
    /// </summary>
    private MapData? ProcessOverpassResult(OverpassResult result, Position center, double radiusMeters)
    {
        var mapData = new MapData
        {
            Center = center,
            RadiusMeters = radiusMeters,
            FetchedAt = DateTime.UtcNow
        };

        // Create a lookup for nodes
        var nodeLookup = new Dictionary<long, OverpassNode>();
        // Nodes without coordinates are skipped here, so ways that reference them lose those
        // points below.
        foreach (var element in result.Elements)
        {
            if (element.Type == "node" && element.Lat.HasValue && element.Lon.HasValue)
            {
                nodeLookup[element.Id] = new OverpassNode
                {
                    Id = element.Id,
                    Lat = element.Lat.Value,
                    Lon = element.Lon.Value,
                    Tags = element.Tags
                };
            }
        }

        // Process ways
        foreach (var element in result.Elements.Where(e => e.Type == "way"))
        {
            // Only elements of type "way" reach this loop; relations carry no node list and
            // produce no output here.
            if (element.Nodes == null || element.Nodes.Count < 2) continue;
            
            var points = new List<Position>();
            foreach (long nodeId in element.Nodes)
            {
                if (nodeLookup.TryGetValue(nodeId, out var node))
                {
                    points.Add(new Position(node.Lat, node.Lon));
                }
            }
            
            // A way can pass the first count check yet end up with fewer than two resolved points,
            // for example when two of its three nodes are missing from the response.
            if (points.Count < 2) continue;
            
            var tags = element.Tags ?? new Dictionary<string, string>();
            
            // Check if it's a building
            if (tags.ContainsKey("building"))
            {
                // The else-if chain gives one category per way, in order building, highway,
                // leisure, amenity; a way tagged both building and amenity becomes only a
                // building. A levels tag such as "2.5" fails int parsing and falls back to 1.
                mapData.Buildings.Add(new MapBuilding
                {
                    Id = $"b_{element.Id}",
                    Outline = points,
                    BuildingType = tags.GetValueOrDefault("building", "yes"),
                    Name = tags.GetValueOrDefault("name"),
                    Levels = int.TryParse(tags.GetValueOrDefault("building:levels", "1"), out var levels) ? levels : 1
                });
            }
            // Check if it's a walkable pathway
            else if (tags.ContainsKey("highway"))
            {
                string highway = tags["highway"];
                mapData.Pathways.Add(new MapPathway
                {
                    Id = $"p_{element.Id}",
                    Points = points,
                    PathType = ClassifyPathType(highway),
                    Name = tags.GetValueOrDefault("name"),
                    IsWalkable = IsWalkableHighway(highway),
                    Width = EstimatePathWidth(highway)
                });
            }
            // Check if it's a park/green area
            else if (tags.ContainsKey("leisure"))
            {
                // Every leisure value becomes a Park area, including playground and garden.
                mapData.Areas.Add(new MapArea
                {
                    Id = $"a_{element.Id}",
                    Outline = points,
                    AreaType = MapAreaType.Park,
                    Name = tags.GetValueOrDefault("name")
                });
            }
            // Check if it's a POI-bearing amenity
            else if (tags.ContainsKey("amenity"))
            {
                // An amenity way becomes a single POI at the plain average of its outline points,
                // not a geometric area centroid.
                var centroid = CalculateCentroid(points);
                mapData.PointsOfInterest.Add(new MapPOI
                {
                    Id = $"poi_{element.Id}",
                    Position = centroid,
                    PoiType = ClassifyAmenity(tags["amenity"]),
                    Name = tags.GetValueOrDefault("name")
                });
            }
        }

        // Process POI nodes
        foreach (var element in result.Elements.Where(e => e.Type == "node" && e.Tags != null))
        {
            // Untagged nodes, such as the skeleton nodes from the recursion step, are filtered out
            // by the Where above, so only tagged amenity nodes become POIs.
            var tags = element.Tags!;
            if (tags.ContainsKey("amenity") && element.Lat.HasValue && element.Lon.HasValue)
            {
                mapData.PointsOfInterest.Add(new MapPOI
                {
                    Id = $"poi_{element.Id}",
                    Position = new Position(element.Lat.Value, element.Lon.Value),
                    PoiType = ClassifyAmenity(tags["amenity"]),
                    Name = tags.GetValueOrDefault("name")
                });
            }
        }

        // Build reachable positions - only positions that are connected to walkable paths near center
        BuildReachabilityData(mapData, center, radiusMeters);

        // Runs after reachability so the logged reachable count is final.
        _logger.LogInformation("Processed map data: {Buildings} buildings, {Pathways} pathways, {POIs} POIs, {ReachablePoints} reachable points",
            mapData.Buildings.Count, mapData.Pathways.Count, mapData.PointsOfInterest.Count, mapData.ReachablePositions.Count);

        return mapData;
    }

    /// <summary>
    /// Build reachability data - determines which points are connected to walkable paths near center
    /// </summary>
    private void BuildReachabilityData(MapData mapData, Position center, double radiusMeters)
    {
        // Build a graph of connected walkable positions
        var pathGraph = new PathGraph();

        // Add all pathway points as nodes and connect consecutive points
        foreach (var pathway in mapData.Pathways.Where(p => p.IsWalkable))
        {
            // Consecutive points of each walkable pathway become undirected edges; separate
            // pathways join in the graph only where their Positions are equal dictionary keys.
            for (int i = 0; i < pathway.Points.Count - 1; i++)
            {
                pathGraph.AddEdge(pathway.Points[i], pathway.Points[i + 1]);
            }
        }

        // Find the connected component starting from points near center
        var nearestNode = pathGraph.FindNearestNode(center);
        // FindNearestNode returns null only when the graph has no nodes at all, so this branch
        // covers the case of no walkable pathway edges rather than paths that are merely far from
        // the center.
        if (nearestNode == null)
        {
            _logger.LogWarning("No walkable paths found near center, using all pathway points as reachable");
            // Fallback: all pathway points are reachable
            foreach (var pathway in mapData.Pathways.Where(p => p.IsWalkable))
            {
                mapData.ReachablePositions.AddRange(pathway.Points);
            }
        }
        else
        {
            // Get all nodes connected to the nearest point (flood fill)
            var reachableNodes = pathGraph.GetReachableNodes(nearestNode.Value, radiusMeters);
            
            // Only include nodes within the search radius
            foreach (var node in reachableNodes)
            {
                // The flood fill limits distance from its start node, not from the center, so this
                // second filter keeps only positions inside the requested circle.
                if (node.DistanceTo(center) <= radiusMeters)
                {
                    mapData.ReachablePositions.Add(node);
                }
            }

            // Mark pathways as fully/partially reachable based on connectivity
            foreach (var pathway in mapData.Pathways)
            {
                // A point counts as reached if any reachable position lies within 5 of it, checked
                // against the whole list for every point. With 4 points of which 3 qualify,
                // IsPartiallyReachable is true and IsFullyReachable is false.
                int reachableCount = pathway.Points.Count(p => 
                    mapData.ReachablePositions.Any(rp => rp.DistanceTo(p) < 5));
                pathway.IsFullyReachable = reachableCount == pathway.Points.Count;
                pathway.IsPartiallyReachable = reachableCount > 0;
            }

            _logger.LogDebug("Reachability analysis: {Reachable} of {Total} positions are reachable from center",
                mapData.ReachablePositions.Count,
                mapData.Pathways.Sum(p => p.Points.Count));
        }
    }

    /// <summary>
    /// Highway values without a case fall to Other; footway, pedestrian and path all share Footway.
    /// </summary>
    private PathType ClassifyPathType(string highway)
    {
        return highway switch
        {
            "footway" or "pedestrian" or "path" => PathType.Footway,
            "steps" => PathType.Steps,
            "cycleway" => PathType.Cycleway,
            "residential" or "living_street" => PathType.Residential,
            "service" => PathType.Service,
            "tertiary" or "secondary" or "primary" => PathType.Road,
            "track" or "bridleway" => PathType.Track,
            _ => PathType.Other
        };
    }

    /// <summary>
    /// Every highway value except the four listed motorway and trunk kinds counts as walkable.
    /// </summary>
    private bool IsWalkableHighway(string highway)
    {
        return highway switch
        {
            "motorway" or "motorway_link" or "trunk" or "trunk_link" => false,
            _ => true
        };
    }

    /// <summary>
    /// Rough width per highway kind; unlisted kinds, such as track and bridleway, get 3.0.
    /// </summary>
    private double EstimatePathWidth(string highway)
    {
        return highway switch
        {
            "footway" or "path" => 1.5,
            "pedestrian" => 5.0,
            "steps" => 2.0,
            "cycleway" => 2.0,
            "residential" => 6.0,
            "living_street" => 5.0,
            "service" => 4.0,
            "tertiary" => 7.0,
            "secondary" => 9.0,
            "primary" => 11.0,
            _ => 3.0
        };
    }

    /// <summary>
    /// Amenity values without a case become Other; "shop" and "supermarket" are matched here as
    /// amenity values.
    /// </summary>
    private MapPOIType ClassifyAmenity(string amenity)
    {
        return amenity switch
        {
            "cafe" or "restaurant" or "fast_food" or "bar" or "pub" => MapPOIType.FoodDrink,
            "bank" or "atm" => MapPOIType.Finance,
            "pharmacy" or "hospital" or "clinic" or "doctors" => MapPOIType.Health,
            "school" or "university" or "library" => MapPOIType.Education,
            "fuel" or "parking" => MapPOIType.Transport,
            "shop" or "supermarket" or "convenience" => MapPOIType.Shop,
            "toilets" or "bench" or "drinking_water" => MapPOIType.Amenity,
            _ => MapPOIType.Other
        };
    }

    private Position CalculateCentroid(List<Position> points)
    {
        // An empty list yields the position (0, 0); the current caller always passes at least two
        // points.
        if (points.Count == 0) return new Position(0, 0);
        
        double avgLat = points.Average(p => p.Lat);
        double avgLon = points.Average(p => p.Lon);
        return new Position(avgLat, avgLon);
    }

    /// <summary>
    /// Get a random reachable point from map data
    /// </summary>
    public Position? GetRandomReachablePosition(MapData mapData, Random random, double minDistFromCenter = 0)
    {
        // Reachable positions are already limited to the radius, so only the lower bound
        // minDistFromCenter is applied here.
        var candidates = mapData.ReachablePositions
            .Where(p => p.DistanceTo(mapData.Center) >= minDistFromCenter)
            .ToList();
        
        // The fallback ignores minDistFromCenter and draws any walkable pathway point within the
        // radius.
        if (candidates.Count == 0)
        {
            // Fallback: get from pathways
            candidates = mapData.Pathways
                .Where(p => p.IsWalkable)
                .SelectMany(p => p.Points)
                .Where(p => p.DistanceTo(mapData.Center) <= mapData.RadiusMeters)
                .ToList();
        }
        
        if (candidates.Count == 0) return null;
        
        // Random.Next(n) returns 0 to n-1, so each candidate is equally likely.
        return candidates[random.Next(candidates.Count)];
    }

    /// <summary>
    /// Get multiple distributed reachable positions
    /// </summary>
    public List<Position> GetDistributedReachablePositions(MapData mapData, int count, Random random, double minSpacing = 20)
    {
        // Returns at most count positions, and fewer when there are not enough reachable
        // positions; a count of zero or less gives an empty list.
        var result = new List<Position>();
        var candidates = mapData.ReachablePositions.ToList();
        
        // Shuffle
        for (int i = candidates.Count - 1; i > 0; i--)
        {
            // Fisher–Yates shuffle: j ranges over 0..i, so every ordering of the candidates is
            // equally likely.
            int j = random.Next(i + 1);
            (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
        }
        
        // Pick positions with minimum spacing
        foreach (var pos in candidates)
        {
            if (result.Count >= count) break;
            
            // Greedy spacing against the positions chosen so far. With count 3, spacing 20 and
            // candidates A, B 10 from A, C 30 from A, this pass keeps A and C.
            bool tooClose = result.Any(r => r.DistanceTo(pos) < minSpacing);
            if (!tooClose)
            {
                result.Add(pos);
            }
        }
        
        // If we still need more, just take remaining without spacing check
        if (result.Count < count)
        {
            // Second pass in the same shuffled order; in the example above it adds B to reach
            // three.
            foreach (var pos in candidates)
            {
                if (result.Count >= count) break;
                // Contains relies on Position equality, so a candidate equal to one already chosen
                // is not added twice.
                if (!result.Contains(pos))
                {
                    result.Add(pos);
                }
            }
        }
        
        return result;
    }

    /// <summary>
    /// Get POI-based positions (prioritizing interesting locations)
    /// </summary>
    public List<Position> GetPOIBasedPositions(MapData mapData, int count, Random random)
    {
        // The result holds at most count positions; chosen POIs come first in shuffled order and
        // filler positions after.
        var result = new List<Position>();
        
        // First try to use POI positions
        var poiCandidates = mapData.PointsOfInterest
            .Where(poi => mapData.ReachablePositions.Any(rp => rp.DistanceTo(poi.Position) < 10))
            .ToList();
        
        // Shuffle POIs
        for (int i = poiCandidates.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (poiCandidates[i], poiCandidates[j]) = (poiCandidates[j], poiCandidates[i]);
        }
        
        // Take up to count POIs
        foreach (var poi in poiCandidates.Take(count))
        {
            result.Add(poi.Position);
        }
        
        // Fill remaining with random reachable positions
        if (result.Count < count)
        {
            // Filler positions are spaced only among themselves, not against the POI positions
            // already in the result.
            var remainingPositions = GetDistributedReachablePositions(mapData, count - result.Count, random);
            result.AddRange(remainingPositions);
        }
        
        return result;
    }
}

// Helper classes for Overpass query parsing
internal class OverpassResult
{
    /// <summary>
    /// Every element of the response goes into one list; node and way elements are told apart by
    /// Type.
    /// </summary>
    [JsonPropertyName("elements")]
    public List<OverpassElement> Elements { get; set; } = new();
}

/// <summary>
/// In Overpass JSON, lat and lon appear on node elements and the nodes list appears on way
/// elements, which is why those fields are nullable.
/// </summary>
internal class OverpassElement
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";
    
    [JsonPropertyName("id")]
    public long Id { get; set; }
    
    [JsonPropertyName("lat")]
    public double? Lat { get; set; }
    
    [JsonPropertyName("lon")]
    public double? Lon { get; set; }
    
    [JsonPropertyName("nodes")]
    public List<long>? Nodes { get; set; }
    
    [JsonPropertyName("tags")]
    public Dictionary<string, string>? Tags { get; set; }
}

/// <summary>
/// Holds a node's coordinates as non-null values once they have been checked, for looking up way
/// geometry.
/// </summary>
internal class OverpassNode
{
    public long Id { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public Dictionary<string, string>? Tags { get; set; }
}

/// <summary>
/// Simple graph implementation for connectivity analysis
/// </summary>
internal class PathGraph
{
    /// <summary>
    /// Undirected adjacency: AddEdge writes each edge into both endpoints' sets.
    /// </summary>
    private readonly Dictionary<Position, HashSet<Position>> _adjacency = new();
    /// <summary>
    /// Keeps nodes in first-insertion order so the nearest-node scan is deterministic.
    /// </summary>
    private readonly List<Position> _allNodes = new();

    /// <summary>
    /// Adding the same edge twice has no effect because neighbors are kept in sets.
    /// </summary>
    public void AddEdge(Position a, Position b)
    {
        if (!_adjacency.ContainsKey(a))
        {
            _adjacency[a] = new HashSet<Position>();
            _allNodes.Add(a);
        }
        if (!_adjacency.ContainsKey(b))
        {
            _adjacency[b] = new HashSet<Position>();
            _allNodes.Add(b);
        }

        _adjacency[a].Add(b);
        _adjacency[b].Add(a);
    }

    public Position? FindNearestNode(Position target)
    {
        if (_allNodes.Count == 0) return null;

        Position? nearest = null;
        double minDist = double.MaxValue;

        foreach (var node in _allNodes)
        {
            double dist = node.DistanceTo(target);
            // The strict comparison keeps the earliest inserted node when two are equally close.
            if (dist < minDist)
            {
                minDist = dist;
                nearest = node;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Breadth-first flood fill from start; the returned set always includes start, even when it
    /// has no neighbors.
    /// </summary>
    public HashSet<Position> GetReachableNodes(Position start, double maxDistance)
    {
        var visited = new HashSet<Position>();
        var queue = new Queue<Position>();

        queue.Enqueue(start);
        visited.Add(start);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            
            if (!_adjacency.TryGetValue(current, out var neighbors)) continue;

            foreach (var neighbor in neighbors)
            {
                // A neighbor farther than maxDistance from start is not entered, so anything
                // connected only through it is also left out.
                if (!visited.Contains(neighbor) && neighbor.DistanceTo(start) <= maxDistance)
                {
                    visited.Add(neighbor);
                    queue.Enqueue(neighbor);
                }
            }
        }

        return visited;
    }
}
