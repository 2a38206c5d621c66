// Stand-in for an Overpass API server (the OpenStreetMap query service that OverpassService asks for a play area's map).
// It answers POST /api/interpreter, an Overpass QL query in the form field "data", from the OSM nodes and ways in
// area.json beside it: each `node|way|relation["key"]["key"="v"]["key"~"a|b"](around:RADIUS,LAT,LON)` statement picks
// the elements of that kind whose tags match and which have a node within RADIUS metres; a `>` in the query adds the
// nodes of the chosen ways. The answer is Overpass JSON, {"elements":[...]}.
// Usage: dotnet run --project stubs/Overpass -- PORT [DATA_FILE]
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using DraneZa.Server;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: Overpass PORT [DATA_FILE]");
    return 2;
}

var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "area.json");
var elements = JsonNode.Parse(File.ReadAllText(dataFile))!["elements"]!.AsArray().Select(e => e!.AsObject()).ToList();
var nodes = elements.Where(e => (string?)e["type"] == "node").ToDictionary(e => (long)e["id"]!);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.Error.WriteLine($"Overpass stand-in on http://127.0.0.1:{port}/api/interpreter, {elements.Count} elements from {dataFile}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = (404, "{\"error\":\"not found\"}");
    if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/api/interpreter")
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var query = HttpUtility.ParseQueryString(await reader.ReadToEndAsync())["data"];
        (status, body) = query == null ? (400, "{\"error\":\"missing form field data\"}") : (200, Answer(query));
        Console.Error.WriteLine($"query answered with {status}");
    }
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

// Runs every statement of the query over the data and returns the chosen elements as Overpass JSON.
string Answer(string query)
{
    var text = Regex.Replace(query, "//[^\n]*", "");
    var chosen = new HashSet<JsonObject>();
    var statement = @"\b(node|way|relation)((?:\[[^\]]*\])*)\s*\(\s*around:([-\d.]+),([-\d.]+),([-\d.]+)\s*\)";
    foreach (Match m in Regex.Matches(text, statement))
    {
        var filters = Regex.Matches(m.Groups[2].Value, @"\[\s*""([^""]+)""\s*(?:(=|!=|~)\s*""([^""]*)"")?\s*\]")
            .Select(f => (Key: f.Groups[1].Value, Op: f.Groups[2].Value, Value: f.Groups[3].Value)).ToList();
        var (radius, lat, lon) = (Number(m.Groups[3].Value), Number(m.Groups[4].Value), Number(m.Groups[5].Value));
        chosen.UnionWith(elements.Where(e => (string?)e["type"] == m.Groups[1].Value
            && filters.All(f => TagMatches((string?)e["tags"]?[f.Key], f.Op, f.Value))
            && Points(e).Any(p => MapHelper.Haversine(p.Lat, p.Lon, lat, lon) <= radius)));
    }

    var result = new JsonArray(elements.Where(chosen.Contains).Select(e => e.DeepClone()).ToArray());
    if (Regex.IsMatch(text, @">\s*;"))
    {
        // Recurse down: the nodes of the chosen ways, without their tags (as `out skel`).
        var wayNodes = chosen.Where(e => (string?)e["type"] == "way")
            .SelectMany(e => e["nodes"]!.AsArray().Select(n => (long)n!)).Distinct()
            .Where(id => nodes.ContainsKey(id) && !chosen.Contains(nodes[id]));
        foreach (var id in wayNodes)
            result.Add(new JsonObject { ["type"] = "node", ["id"] = id, ["lat"] = (double)nodes[id]["lat"]!, ["lon"] = (double)nodes[id]["lon"]! });
    }
    return new JsonObject { ["elements"] = result }.ToJsonString();
}

static bool TagMatches(string? tag, string op, string value) => op switch
{
    "" => tag != null,
    "=" => tag == value,
    "!=" => tag != value,
    _ => tag != null && Regex.IsMatch(tag, value)
};

// A node's own position, or the positions of a way's nodes.
IEnumerable<(double Lat, double Lon)> Points(JsonObject e) => (string?)e["type"] == "node"
    ? [((double)e["lat"]!, (double)e["lon"]!)]
    : (e["nodes"]?.AsArray() ?? []).Select(n => (long)n!).Where(nodes.ContainsKey)
        .Select(id => ((double)nodes[id]["lat"]!, (double)nodes[id]["lon"]!));

static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);
