/*
 * Stores each lobby's history on disk under _dataPath. The write-ahead log keeps one JSON event
 * per line in wal/{lobbyId}.wal, and snapshots go to snapshots/{lobbyId}/latest.json. AppendToWal
 * rewrites the whole log on every call and drops the oldest lines to stay under a size cap.
 * ReadWal and LoadLatestSnapshot read the data back, skipping or swallowing bad entries.
 * ArchiveLobby moves a lobby's files into archive/{lobbyId}, and DeleteLobbyData removes them.
 * Nothing here locks.
 */
namespace DraneZa.Server;

public class Persistence
{
    private readonly string _dataPath;
    /// <summary>
    /// The cap is a constant here, not read from ServerConfig.WalMaxSizeMb.
    /// </summary>
    private const int WalMaxSizeMb = 512;

    public void AppendToWal(string lobbyId, GameEvent evt)
    {
        var walPath = Path.Combine(_dataPath, "wal");
        Directory.CreateDirectory(walPath);

        var lobbyWalPath = Path.Combine(walPath, $"{lobbyId}.wal");

        var lines = new List<string>();
        
        // Add existing lines
        if (File.Exists(lobbyWalPath))
        {
            // Every append loads all existing lines into memory, so the cost grows with the length
            // of the log.
            lines = File.ReadAllLines(lobbyWalPath).ToList();
        }

        // Add new event as JSON line
        var json = System.Text.Json.JsonSerializer.Serialize(evt, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = false
        });
        lines.Add(json);

        // Keep WAL under size limit (simplified)
        var totalSize = lines.Sum(l => l.Length * 2); // UTF-16 estimate
        // Size is estimated at two bytes per character against 512 * 1024 * 1024 = 536,870,912
        // bytes, which allows about 268 million characters. The oldest lines go first, but the
        // last line is always kept, even if it alone exceeds the cap.
        while (totalSize > WalMaxSizeMb * 1024 * 1024 && lines.Count > 1)
        {
            lines.RemoveAt(0);
            // The total is recomputed over all remaining lines after each removal.
            totalSize = lines.Sum(l => l.Length * 2);
        }

        // Replaces the file with the full, trimmed list.
        File.WriteAllLines(lobbyWalPath, lines);
    }

    /// <summary>
    /// Returns events whose Id is at least fromEventId, so the default of 0 returns every parsed
    /// event. A missing file gives an empty list.
    /// </summary>
    public List<GameEvent> ReadWal(string lobbyId, long fromEventId = 0)
    {
        var walPath = Path.Combine(_dataPath, "wal", $"{lobbyId}.wal");
        
        if (!File.Exists(walPath))
            return new List<GameEvent>();

        var events = new List<GameEvent>();
        var lines = File.ReadAllLines(walPath);

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Lines that fail to parse are dropped silently, so a partly corrupt log still yields
            // its readable events.
            try
            {
                var evt = System.Text.Json.JsonSerializer.Deserialize<GameEvent>(line);
                if (evt != null && evt.Id >= fromEventId)
                {
                    events.Add(evt);
                }
            }
            catch (Exception)
            {
                // Skip corrupted lines
            }
        }

        return events;
    }

    public void SaveSnapshot(string lobbyId, LobbySnapshot snapshot)
    {
        var snapshotsPath = Path.Combine(_dataPath, "snapshots");
        Directory.CreateDirectory(snapshotsPath);

        var lobbyPath = Path.Combine(snapshotsPath, lobbyId);
        Directory.CreateDirectory(lobbyPath);

        var filePath = Path.Combine(lobbyPath, "latest.json");
        var json = System.Text.Json.JsonSerializer.Serialize(snapshot, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        });
        // latest.json is overwritten on every snapshot, so the folder grows only if other .json
        // files are placed in it.
        File.WriteAllText(filePath, json);

        // Keep last 5 snapshots
        var snapshotFiles = Directory.GetFiles(lobbyPath, "*.json");
        // When more than five .json files exist, the oldest by creation time are deleted until
        // five remain.
        if (snapshotFiles.Length > 5)
        {
            var toRemove = snapshotFiles
                .OrderBy(f => File.GetCreationTime(f))
                .Take(snapshotFiles.Length - 5);

            foreach (var file in toRemove)
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// A missing file and any read or parse error both return null.
    /// </summary>
    public LobbySnapshot? LoadLatestSnapshot(string lobbyId)
    {
        var snapshotPath = Path.Combine(_dataPath, "snapshots", lobbyId, "latest.json");
        
        if (!File.Exists(snapshotPath))
            return null;

        try
        {
            var json = File.ReadAllText(snapshotPath);
            return System.Text.Json.JsonSerializer.Deserialize<LobbySnapshot>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Moves use overwrite, so archiving a lobby again replaces the earlier archived copies. The
    /// snapshot directory is deleted once its files have been moved.
    /// </summary>
    public void ArchiveLobby(string lobbyId)
    {
        var archivePath = Path.Combine(_dataPath, "archive", lobbyId);
        Directory.CreateDirectory(archivePath);

        // Move WAL and snapshots
        var walPath = Path.Combine(_dataPath, "wal", $"{lobbyId}.wal");
        if (File.Exists(walPath))
        {
            var archiveWal = Path.Combine(archivePath, $"{lobbyId}.wal");
            File.Move(walPath, archiveWal, overwrite: true);
        }

        var snapshotPath = Path.Combine(_dataPath, "snapshots", lobbyId);
        if (Directory.Exists(snapshotPath))
        {
            foreach (var file in Directory.GetFiles(snapshotPath))
            {
                var fileName = Path.GetFileName(file);
                File.Move(file, Path.Combine(archivePath, fileName), overwrite: true);
            }
            Directory.Delete(snapshotPath, true);
        }
    }

    /// <summary>
    /// Missing files and directories are skipped, and nothing is archived before deletion.
    /// </summary>
    public void DeleteLobbyData(string lobbyId)
    {
        var walPath = Path.Combine(_dataPath, "wal", $"{lobbyId}.wal");
        if (File.Exists(walPath))
            File.Delete(walPath);

        var snapshotPath = Path.Combine(_dataPath, "snapshots", lobbyId);
        if (Directory.Exists(snapshotPath))
            Directory.Delete(snapshotPath, true);
    }
}
