/*
 * Stores each lobby's game state on disk under DataPath/lobbies/<lobbyId>. Events are appended one
 * JSON object per line to wal_*.ndjson files, and snapshots are written as
 * snapshot_<LastEventId>.json with a SHA-256 checksum. ReadWal returns only events whose EventId
 * is greater than fromEventId, which fits replaying the events that follow a snapshot's
 * LastEventId. WAL appends are serialized by one lock shared by all lobbies, while snapshot and
 * directory operations take no lock. A lobby's directory is finally either moved under
 * DataPath/archive or deleted.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Správa persistence - append-only log, snapshoty, archivace.
/// </summary>
public class Persistence
{
    private readonly ServerConfig _config;
    private readonly ILogger<Persistence> _logger;
    /// <summary>
    /// One lock shared by every lobby; it keeps the size check, rotation and line write of one
    /// append from interleaving with another append.
    /// </summary>
    private readonly object _walLock = new();

    public Persistence(ServerConfig config, ILogger<Persistence> logger)
    {
        _config = config;
        _logger = logger;
        
        // Vytvoření složek
        Directory.CreateDirectory(_config.DataPath);
    }

    /// <summary>
    /// Připoj událost do WAL.
    /// </summary>
    public void AppendToWal(string lobbyId, GameEvent evt)
    {
        string lobbyDir = GetLobbyDir(lobbyId);
        Directory.CreateDirectory(lobbyDir);

        string walPath = GetCurrentWalPath(lobbyDir);
        string line = JsonSerializer.Serialize(evt, JsonOptions.Default);

        lock (_walLock)
        {
            // Kontrola rotace
            if (File.Exists(walPath))
            {
                var fileInfo = new FileInfo(walPath);
                // WalMaxSizeMb is converted to bytes, so 10 gives 10485760; only a file strictly
                // larger than that triggers rotation.
                if (fileInfo.Length > _config.WalMaxSizeMb * 1024 * 1024)
                {
                    // Rotace: otevři nový soubor
                    walPath = Path.Combine(lobbyDir, $"wal_{DateTime.UtcNow:yyyyMMddHHmmss}.ndjson");
                }
            }

            // Připoj řádek
            using var fs = new FileStream(walPath, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(fs, Encoding.UTF8);
            writer.WriteLine(line);
            writer.Flush();
            // flushToDisk forces the OS to write to the physical disk, so the event is durable
            // once this method returns.
            fs.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Načti všechny události od daného eventId.
    /// </summary>
    public List<GameEvent> ReadWal(string lobbyId, long fromEventId = 0)
    {
        string lobbyDir = GetLobbyDir(lobbyId);
        var events = new List<GameEvent>();

        if (!Directory.Exists(lobbyDir))
            return events;

        // The timestamped names make this string order chronological.
        var walFiles = Directory.GetFiles(lobbyDir, "wal_*.ndjson")
            .OrderBy(f => f)
            .ToList();

        foreach (var walPath in walFiles)
        {
            // If a line fails to parse, events already read from this file stay in the result, the
            // rest of the file is skipped, and reading continues with the next file.
            try
            {
                var lines = File.ReadAllLines(walPath, Encoding.UTF8);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    
                    var evt = JsonSerializer.Deserialize<GameEvent>(line, JsonOptions.Default);
                    if (evt != null && evt.EventId > fromEventId)
                    {
                        events.Add(evt);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Chyba při čtení WAL {Path}", walPath);
            }
        }

        // A final sort by EventId gives callers one ordered sequence regardless of which file each
        // event came from.
        return events.OrderBy(e => e.EventId).ToList();
    }

    /// <summary>
    /// Returns the newest WAL by name, or a new timestamped name when none exists; the file itself
    /// is created by the first append.
    /// </summary>
    private string GetCurrentWalPath(string lobbyDir)
    {
        var walFiles = Directory.GetFiles(lobbyDir, "wal_*.ndjson");
        if (walFiles.Length == 0)
        {
            return Path.Combine(lobbyDir, $"wal_{DateTime.UtcNow:yyyyMMddHHmmss}.ndjson");
        }
        return walFiles.OrderByDescending(f => f).First();
    }

    /// <summary>
    /// Ulož snapshot.
    /// </summary>
    public void SaveSnapshot(string lobbyId, LobbySnapshot snapshot)
    {
        string lobbyDir = GetLobbyDir(lobbyId);
        Directory.CreateDirectory(lobbyDir);

        snapshot.Timestamp = DateTime.UtcNow;
        // The checksum covers the indented JSON with Checksum blanked; LoadLatestSnapshot repeats
        // exactly this blanking and Indented serialization, so changing either side breaks
        // verification of existing snapshots.
        snapshot.Checksum = "";
        string json = JsonSerializer.Serialize(snapshot, JsonOptions.Indented);
        
        // Checksum
        snapshot.Checksum = ComputeChecksum(json);
        json = JsonSerializer.Serialize(snapshot, JsonOptions.Indented);

        // Saving twice with the same LastEventId overwrites the earlier snapshot.
        string filePath = Path.Combine(lobbyDir, $"snapshot_{snapshot.LastEventId}.json");
        string tempPath = filePath + ".tmp";

        // Writing to a temp file and then moving it means a crash mid-write leaves a stray .tmp
        // file instead of a truncated snapshot.
        File.WriteAllText(tempPath, json, Encoding.UTF8);
        File.Move(tempPath, filePath, overwrite: true);

        _logger.LogInformation("Snapshot uložen: {Path}, eventId: {EventId}", filePath, snapshot.LastEventId);

        // Vyčisti staré snapshoty (ponech posledních 5)
        CleanupOldSnapshots(lobbyDir);
    }

    /// <summary>
    /// Načti poslední platný snapshot.
    /// </summary>
    public LobbySnapshot? LoadLatestSnapshot(string lobbyId)
    {
        string lobbyDir = GetLobbyDir(lobbyId);
        if (!Directory.Exists(lobbyDir))
            return null;

        // Sorting by the parsed number rather than the name keeps snapshot_10 ahead of snapshot_9;
        // names that do not parse get -1 and come last.
        var snapshots = Directory.GetFiles(lobbyDir, "snapshot_*.json")
            .OrderByDescending(f => GetSnapshotEventId(f))
            .ToList();

        // A snapshot that fails to read or fails its checksum is skipped in favour of the next
        // older one; null means none was valid.
        foreach (var snapshotPath in snapshots)
        {
            try
            {
                string json = File.ReadAllText(snapshotPath, Encoding.UTF8);
                var snapshot = JsonSerializer.Deserialize<LobbySnapshot>(json, JsonOptions.Default);

                if (snapshot == null) continue;

                // Ověř checksum
                string storedChecksum = snapshot.Checksum;
                snapshot.Checksum = "";
                string jsonForHash = JsonSerializer.Serialize(snapshot, JsonOptions.Indented);
                string computedChecksum = ComputeChecksum(jsonForHash);

                if (storedChecksum != computedChecksum)
                {
                    _logger.LogWarning("Checksum mismatch pro snapshot {Path}", snapshotPath);
                    continue;
                }

                // The stored checksum is put back so the returned object matches the file.
                snapshot.Checksum = storedChecksum;
                return snapshot;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Chyba při čtení snapshot {Path}", snapshotPath);
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps the keepCount snapshots with the highest event ids; a failed delete is only logged, so
    /// saving still succeeds.
    /// </summary>
    private void CleanupOldSnapshots(string lobbyDir, int keepCount = 5)
    {
        var snapshots = Directory.GetFiles(lobbyDir, "snapshot_*.json")
            .OrderByDescending(f => GetSnapshotEventId(f))
            .Skip(keepCount)
            .ToList();

        foreach (var path in snapshots)
        {
            try
            {
                File.Delete(path);
                _logger.LogDebug("Smazán starý snapshot: {Path}", path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Nelze smazat snapshot {Path}", path);
            }
        }
    }

    /// <summary>
    /// For example, snapshot_1200.json gives 1200 and snapshot_abc.json gives -1.
    /// </summary>
    private static long GetSnapshotEventId(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        const string prefix = "snapshot_";
        if (name.StartsWith(prefix, StringComparison.Ordinal)
            && long.TryParse(name.AsSpan(prefix.Length), out long eventId))
        {
            return eventId;
        }
        return -1;
    }

    private static string ComputeChecksum(string content)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        byte[] hash = SHA256.HashData(bytes);
        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Archivuj lobby.
    /// </summary>
    public void ArchiveLobby(string lobbyId)
    {
        string lobbyDir = GetLobbyDir(lobbyId);
        if (!Directory.Exists(lobbyDir))
            return;

        string archiveDir = Path.Combine(_config.DataPath, "archive");
        Directory.CreateDirectory(archiveDir);

        // The archive name combines lobbyId with a UTC timestamp to the second; Directory.Move
        // throws if that target already exists.
        string archivePath = Path.Combine(archiveDir, $"{lobbyId}_{DateTime.UtcNow:yyyyMMddHHmmss}");
        
        // Přesuň celý adresář
        Directory.Move(lobbyDir, archivePath);

        _logger.LogInformation("Lobby archivováno: {LobbyId} -> {ArchivePath}", lobbyId, archivePath);
    }

    /// <summary>
    /// Smaž data lobby.
    /// </summary>
    public void DeleteLobbyData(string lobbyId)
    {
        string lobbyDir = GetLobbyDir(lobbyId);
        if (Directory.Exists(lobbyDir))
        {
            // The recursive delete removes every WAL file and snapshot of the lobby.
            Directory.Delete(lobbyDir, recursive: true);
            _logger.LogInformation("Data lobby smazána: {LobbyId}", lobbyId);
        }
    }

    private string GetLobbyDir(string lobbyId)
    {
        // lobbyId is used as the directory name exactly as given.
        return Path.Combine(_config.DataPath, "lobbies", lobbyId);
    }
}
