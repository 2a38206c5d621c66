using System.Text.Json;
using System.Text.Json.Serialization;
using DraneZa.Shared;

namespace DraneZa.Server;

/// <summary>
/// Handles file-based persistence for lobby events and snapshots.
/// Events are stored in JSONL files (WAL).
/// Snapshots are stored as single JSON files (latest.json).
/// On archive, files are moved to an archive directory.
/// </summary>
public class Persistence
{
    private readonly string _path;

    // Serializer settings
    private JsonSerializerOptions _options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Save an event to the WAL file (JSONL format).
    /// File: data/lobbies/{lobbyId}/events/{eventId}.jsonl
    /// </summary>
    public void AppendToWal(string lobbyId, GameEvent evt)
    {
        var lobbyDir = Path.Combine(_path, lobbyId, "events");
        Directory.CreateDirectory(lobbyDir);

        var filePath = Path.Combine(lobbyDir, $"{evt.EventId:D12}.jsonl");
        var json = JsonSerializer.Serialize(evt, _options);

        File.WriteAllText(filePath, json + Environment.NewLine);
    }

    /// <summary>
    /// Read all WAL events for a lobby in order.
    /// File: data/lobbies/{lobbyId}/events/*.jsonl
    /// </summary>
    public List<GameEvent> ReadWal(string lobbyId, long fromEventId = 0)
    {
        var lobbyDir = Path.Combine(_path, lobbyId, "events");
        if (!Directory.Exists(lobbyDir))
            return [];

        var events = new List<GameEvent>();

        // Get all JSONL files sorted by name (which includes zero-padded eventId)
        var files = Directory.GetFiles(lobbyDir, "*.jsonl")
            .OrderBy(f => f)
            .ToArray();

        foreach (var file in files)
        {
            var lines = File.ReadAllLines(file);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                try
                {
                    var evt = JsonSerializer.Deserialize<GameEvent>(line);
                    if (evt != null && evt.EventId > fromEventId)
                    {
                        events.Add(evt);
                    }
                }
                catch (JsonException)
                {
                    // Skip malformed lines
                    continue;
                }
            }
        }

        return events;
    }

    /// <summary>
    /// Save a snapshot (latest state).
    /// File: data/lobbies/{lobbyId}/latest.json
    /// </summary>
    public void SaveSnapshot(string lobbyId, LobbySnapshot snapshot)
    {
        var lobbyDir = Path.Combine(_path, lobbyId);
        Directory.CreateDirectory(lobbyDir);

        var filePath = Path.Combine(lobbyDir, "latest.json");
        var json = JsonSerializer.Serialize(snapshot, _options);

        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Load the latest snapshot.
    /// File: data/lobbies/{lobbyId}/latest.json
    /// </summary>
    public LobbySnapshot? LoadLatestSnapshot(string lobbyId)
    {
        var filePath = Path.Combine(_path, lobbyId, "latest.json");
        if (!File.Exists(filePath))
            return null;

        var json = File.ReadAllText(filePath);
        return JsonSerializer.Deserialize<LobbySnapshot>(json, _options);
    }

    /// <summary>
    /// Archive a lobby's data directory.
    /// Moves it into the archive directory, under a folder for the current date.
    /// </summary>
    public void ArchiveLobby(string lobbyId)
    {
        var sourceDir = Path.Combine(_path, lobbyId);
        if (!Directory.Exists(sourceDir))
            return;

        var archiveDate = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var archiveDir = Path.Combine(_path, Constants.Persistence.ArchiveDir, archiveDate);
        Directory.CreateDirectory(archiveDir);

        var destDir = Path.Combine(archiveDir, lobbyId);
        Directory.Move(sourceDir, destDir);
    }

    /// <summary>
    /// Delete lobby data (for cleanup).
    /// </summary>
    public void DeleteLobbyData(string lobbyId)
    {
        var lobbyDir = Path.Combine(_path, lobbyId);
        if (Directory.Exists(lobbyDir))
        {
            Directory.Delete(lobbyDir, true);
        }
    }
}
