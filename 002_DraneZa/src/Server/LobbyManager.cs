/*
 * Keeps every lobby actor reachable through three concurrent maps: lobby id to actor, upper-cased
 * join code to lobby id, and client UUID to lobby id. Creating or joining a lobby awaits the
 * actor's mailbox add before recording the client mapping. RemoveLobby only unmaps a lobby, so
 * each caller disposes the actor itself afterwards. CleanupIdleLobbiesAsync archives, unmaps and
 * disposes lobbies that are idle or too old, and TotalPlayerCount adds up each actor's
 * PlayerCount. LobbySettings carries a lobby's creation options, and RateLimiter is a lock-guarded
 * token bucket.
 */
using System.Collections.Concurrent;
using DraneZa.Shared;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Manages all lobby actors in the system.
/// </summary>
public partial class LobbyManager
{
    private readonly ConcurrentDictionary<string, LobbyActor> _lobbies = new();
    /// <summary>
    /// Keys are stored upper-cased, and every lookup upper-cases its input, so join codes match
    /// regardless of case.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _joinCodeToLobbyId = new();
    /// <summary>
    /// Written on create and join and cleared only by RemoveLobby. A client joining a second lobby
    /// overwrites its earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _clientToLobbyId = new();
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<LobbyManager> _logger;
    private readonly Persistence _persistence;
    private readonly RelayClient _relayClient;

    public LobbyManager(ILoggerFactory loggerFactory, Persistence persistence, RelayClient relayClient)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<LobbyManager>();
        _persistence = persistence;
        _relayClient = relayClient;
    }

    /// <summary>
    /// Create a new lobby with the specified owner.
    /// Enforces single lobby per owner.
    /// </summary>
    public async Task<(LobbyActor lobby, string playerId, string joinCode)> CreateLobbyAsync(
        string ownerId, string ownerName, CreateLobby request)
    {
        // Remove any existing lobby by this owner (single lobby per owner).
        foreach (var (existingLobbyId, existingActor) in _lobbies.ToArray())
        {
            // Ownership is judged from each actor's GetPlayers view. It uses the lobby roster
            // before a game exists and the game roster after, and runs on this thread rather than
            // through the actor's mailbox.
            if (existingActor.GetPlayers().Any(p => p.PlayerId == ownerId && p.IsHost))
            {
                _logger.LogInformation("Closing existing lobby {LobbyId} for owner {OwnerId}",
                    existingLobbyId, ownerId);
                // The lobby is unmapped before disposal so no lookup returns a disposed actor. It
                // is closed without ArchiveAndCloseAsync, so no final snapshot or archive is made.
                RemoveLobby(existingLobbyId);
                existingActor.Dispose();
            }
        }

        // Uniqueness of the join code is not checked here; if a code repeats, the map indexer
        // below points it at the new lobby.
        var settings = new LobbySettings
        {
            LobbyId = Guid.NewGuid().ToString(),
            JoinCode = GenerateJoinCode(),
            Password = request.Password,
            PlayAreaCenter = request.PlayAreaCenter,
            PlayAreaRadius = request.PlayAreaRadius,
            ImpostorCount = request.ImpostorCount,
            TaskCount = request.TaskCount,
            TiePolicy = request.TiePolicy,
            EmergencyMeetingCooldownMs = request.EmergencyMeetingCooldownMs,
            MaxEmergencyMeetingsPerPlayer = request.MaxEmergencyMeetingsPerPlayer,
            AllowJoinInProgress = request.AllowJoinInProgress,
            EmergencyMeetingLocation = request.EmergencyMeetingLocation,
            OverpassEnabled = request.GetMapDataFromOverpass,
        };

        var logger = _loggerFactory.CreateLogger<LobbyActor>();
        var actor = new LobbyActor(settings, logger, _persistence, _relayClient);
        // The actor is visible to lookups before its owner is added, so a join can arrive first
        // and end up the owner, because the actor makes the first player in an empty roster owner.
        _lobbies[settings.LobbyId] = actor;
        _joinCodeToLobbyId[settings.JoinCode.ToUpperInvariant()] = settings.LobbyId;

        // Waits until the actor's loop has actually added the owner.
        await actor.AddPlayerAsync(ownerId, ownerName, true);
        _clientToLobbyId[ownerId] = settings.LobbyId;

        _logger.LogInformation("Created lobby {LobbyId} with join code {JoinCode}, owner {OwnerId}",
            settings.LobbyId, settings.JoinCode, ownerId);
        // The returned player id is the owner's client UUID.
        return (actor, ownerId, settings.JoinCode);
    }

    /// <summary>
    /// Join an existing lobby by join code.
    /// Validates password and lobby existence.
    /// </summary>
    public async Task<(LobbyActor lobby, string playerId)> JoinLobbyAsync(
        string clientIp, string clientUuid, string displayName, string joinCode, string password)
    {
        if (!_joinCodeToLobbyId.TryGetValue(joinCode.ToUpperInvariant(), out var lobbyId))
        {
            throw new InvalidOperationException("Invalid join code");
        }

        // A join code can still map to a lobby that has been removed from _lobbies.
        if (!_lobbies.TryGetValue(lobbyId, out var existingActor))
        {
            throw new InvalidOperationException("Lobby no longer exists");
        }

        // A null or empty password means the lobby is open. Otherwise the check is an exact,
        // case-sensitive string comparison.
        if (!string.IsNullOrEmpty(existingActor.Settings.Password) &&
            existingActor.Settings.Password != password)
        {
            throw new InvalidOperationException("Incorrect password");
        }

        // If the lobby already has a GameState, the actor completes this without adding the
        // player, yet the client is still mapped to the lobby below.
        await existingActor.AddPlayerAsync(clientUuid, displayName, false);
        _clientToLobbyId[clientUuid] = lobbyId;
        
        _logger.LogInformation("Player {ClientUuid} joined lobby {Lobby} from ip {IP}",
            clientUuid, lobbyId, clientIp);
            
        return (existingActor, clientUuid);
    }

    /// <summary>
    /// Get a lobby by its ID.
    /// </summary>
    public LobbyActor? GetLobby(string lobbyId)
    {
        return _lobbies.GetValueOrDefault(lobbyId);
    }

    /// <summary>
    /// Get a lobby by its join code.
    /// </summary>
    public LobbyActor? GetLobbyByJoinCode(string joinCode)
    {
        if (!_joinCodeToLobbyId.TryGetValue(joinCode.ToUpperInvariant(), out var lobbyId))
            return null;
        return _lobbies.GetValueOrDefault(lobbyId);
    }

    /// <summary>
    /// Get all lobbies.
    /// </summary>
    public IEnumerable<LobbyActor> GetAllLobbies()
    {
        // Returns a copy, so callers can iterate while lobbies are added or removed.
        return [.._lobbies.Values];
    }

    /// <summary>
    /// Remove a lobby and its mappings.
    /// </summary>
    public void RemoveLobby(string lobbyId)
    {
        // TryRemove lets only one of several concurrent callers win and clean up the mappings.
        if (_lobbies.TryRemove(lobbyId, out var actor))
        {
            _joinCodeToLobbyId.TryRemove(actor.JoinCode.ToUpperInvariant(), out _);

            // Clean up client mappings pointing to this lobby
            foreach (var (playerId, lId) in _clientToLobbyId.ToArray())
            {
                // Iterates a snapshot so entries can be removed during the loop, dropping every
                // client mapped to this lobby.
                if (lId == lobbyId)
                {
                    _clientToLobbyId.TryRemove(playerId, out _);
                }
            }

            _logger.LogInformation("Lobby {LobbyId} removed", lobbyId);
        }
    }

    /// <summary>
    /// Remove lobbies that have been idle too long or are too old.
    /// </summary>
    public async Task CleanupIdleLobbiesAsync()
    {
        var now = DateTime.UtcNow;
        var toRemove = new List<string>();

        // Candidates are collected first and removed in a second pass. Each is fetched again
        // there, since another caller may have removed it in between.
        foreach (var (lobbyId, actor) in _lobbies)
        {
            var idleTime = now - actor.LastActivity;
            var totalAge = now - actor.CreatedAt;

            // Remove lobbies idle for too long OR too old
            if (idleTime > Constants.Lobby.IdleTimeout ||
                totalAge > Constants.Lobby.MaxLobbyAge)
            {
                // A lobby goes when either limit is exceeded, so even a constantly active lobby is
                // removed once it passes MaxLobbyAge.
                toRemove.Add(lobbyId);
            }
        }

        foreach (var lobbyId in toRemove)
        {
            if (_lobbies.TryGetValue(lobbyId, out var actor))
            {
                // The order matters: archive while the actor still holds its game, then unmap,
                // then dispose. Archiving writes files only for an unfinished game.
                await actor.ArchiveAndCloseAsync();
                RemoveLobby(lobbyId); // Clean up mappings
                actor.Dispose();
                _logger.LogInformation("Removed idle lobby {LobbyId}", lobbyId);
            }
        }
    }

    /// <summary>
    /// Get total number of lobbies.
    /// </summary>
    public int LobbyCount => _lobbies.Count;

    /// <summary>
    /// Get total player count across all lobbies.
    /// </summary>
    public int TotalPlayerCount => _lobbies.Values.Sum(l => l.PlayerCount);
}

/// <summary>
/// Lobby settings stored at creation.
/// </summary>
public class LobbySettings
{
    public required string LobbyId { get; set; }
    public required string JoinCode { get; set; }
    /// <summary>
    /// Null or empty means no password is required to join.
    /// </summary>
    public string? Password { get; set; }

    // Game settings
    public Position PlayAreaCenter { get; set; } = new();
    public double PlayAreaRadius { get; set; }
    public int ImpostorCount { get; set; }
    public int TaskCount { get; set; }
    public TiePolicy TiePolicy { get; set; }

    public int EmergencyMeetingCooldownMs { get; set; }
    public int MaxEmergencyMeetingsPerPlayer { get; set; }
    public bool AllowJoinInProgress { get; set; }
    public Position EmergencyMeetingLocation { get; set; } = new();
    public MapData? MapData { get; set; }
    public MapDataPayload? MapDataPayload { get; set; }
    /// <summary>
    /// Copied from the request's GetMapDataFromOverpass flag.
    /// </summary>
    public bool OverpassEnabled { get; set; }
}

/// <summary>
/// Simple rate limiter for connections (token bucket algorithm).
/// </summary>
public class RateLimiter
{
    private readonly int _maxTokens;
    private readonly TimeSpan _refillInterval;
    private int _tokens;
    private DateTime _lastRefill;
    private readonly object _lock = new();

    public RateLimiter(int maxTokens, TimeSpan refillInterval)
    {
        _maxTokens = maxTokens;
        _refillInterval = refillInterval;
        // The bucket starts full, so a new limiter allows maxTokens acquisitions at once.
        _tokens = maxTokens;
        _lastRefill = DateTime.UtcNow;
    }

    public bool TryAcquire()
    {
        // The lock makes refill, check and decrement one atomic step across threads.
        lock (_lock)
        {
            RefillIfNeeded();
            if (_tokens > 0)
            {
                _tokens--;
                return true;
            }
            return false;
        }
    }

    private void RefillIfNeeded()
    {
        var now = DateTime.UtcNow;
        var elapsed = now - _lastRefill;

        if (elapsed >= _refillInterval)
        {
            // Whole intervals elapsed become tokens, and _lastRefill moves to now, dropping the
            // remainder. With a 2 s interval and 5 s elapsed, 2 tokens are added and the spare
            // second is lost.
            var tokensToAdd = (int)(elapsed.TotalSeconds / _refillInterval.TotalSeconds);
            if (tokensToAdd > 0)
            {
                // Capped at _maxTokens, so an idle limiter never banks more than a full bucket.
                _tokens = Math.Min(_maxTokens, _tokens + tokensToAdd);
                _lastRefill = now;
            }
        }
    }
}
