/*
 * Keeps every live lobby in a concurrent dictionary keyed by lobby id, plus a second map from join
 * code to lobby id. It is the entry point for creating, joining, finding and removing lobbies.
 * Creating a lobby builds its LobbySettings from the request and server config, starts its
 * LobbyActor and queues the owner. Joining runs a per-IP limiter and a chain of checks before
 * queuing the player. CleanupIdleLobbiesAsync archives and removes lobbies that are empty or idle
 * past IdleLobbyTtlMs.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

public static class DictionaryExtensions
{
    /// <summary>
    /// Returns the removed value through the out parameter. On a missing key the value is default
    /// and the dictionary is unchanged.
    /// </summary>
    public static bool TryRemove<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, out TValue value) 
        where TKey : notnull
    {
        if (dict.TryGetValue(key, out value!))
        {
            dict.Remove(key);
            return true;
        }
        return false;
    }
}

public partial class LobbyManager
{
    private readonly ConcurrentDictionary<string, LobbyActor> _lobbies = new();
    /// <summary>
    /// Codes are stored as generated, while lookups upper-case the input, so only codes whose
    /// stored form is upper-case can be found.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _joinCodes = new();
    private readonly ILogger _logger;
    private readonly ServerConfig _config;
    private readonly Persistence _persistence;
    /// <summary>
    /// One limiter per client IP, created on its first join attempt and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, RateLimiter> _joinRateLimiters = new();

    public LobbyManager(ILoggerFactory loggerFactory, ServerConfig config, Persistence persistence)
    {
        _logger = loggerFactory.CreateLogger<LobbyManager>();
        _config = config;
        _persistence = persistence;
    }

    public async Task<(LobbyActor lobby, string ownerUuid, string joinCode)> CreateLobbyAsync(
        string ownerId, 
        string ownerName, 
        CreateLobby request)
    {
        var lobbyId = Guid.NewGuid().ToString();
        var joinCode = GenerateJoinCode();

        var settings = new LobbySettings
        {
            LobbyId = lobbyId,
            JoinCode = joinCode,
            Password = request.Password,
            PlayAreaCenter = request.PlayAreaCenter,
            PlayAreaRadius = request.PlayAreaRadius,
            ImpostorCount = request.ImpostorCount,
            TaskCount = request.TaskCount,
            TiePolicy = request.TiePolicy,
            EmergencyMeetingCooldownMs = _config.EmergencyMeetingCooldownMs,
            MaxEmergencyMeetingsPerPlayer = _config.MaxEmergencyMeetingsPerPlayer,
            AllowJoinInProgress = false,
            EmergencyMeetingLocation = request.PlayAreaCenter // Default to play area center
        };

        // This CreateLogger call goes through LoggerExtensions, so the actor gets a console logger
        // rather than one from the injected factory.
        var lobby = new LobbyActor(settings, _logger.CreateLogger<LobbyActor>(), _persistence);
        
        // The lobby is registered before the owner is queued, so it can be found immediately even
        // though its PlayerCount may still be 0.
        _lobbies[lobbyId] = lobby;
        _joinCodes[joinCode] = lobbyId;

        // Add owner to lobby
        await lobby.AddPlayerAsync(ownerId, ownerName, true);

        _logger.LogInformation("Created lobby {LobbyId} with join code {JoinCode}", lobbyId, joinCode);

        // The returned owner UUID is simply the ownerId that was passed in.
        return (lobby, ownerId, joinCode);
    }

    public async Task<(LobbyActor? lobby, string? error)> JoinLobbyAsync(
        string clientIp,
        string clientUuid,
        string displayName,
        string joinCode,
        string? password)
    {
        // The limiter runs first, so even attempts with unknown codes use up the allowance.
        var limiter = _joinRateLimiters.GetOrAdd(clientIp, _ => new RateLimiter(_config.JoinRateLimitPerMinute, TimeSpan.FromMinutes(1)));
        if (!limiter.TryAcquire())
            return (null, "rate_limit_exceeded");

        if (!_joinCodes.TryGetValue(joinCode.ToUpper(), out var lobbyId))
            return (null, "lobby_not_found");

        if (!_lobbies.TryGetValue(lobbyId, out var lobby))
            return (null, "lobby_not_found");

        // Checks run in the order rate limit, code, lobby, capacity, phase, password, so a full
        // lobby reports lobby_full even when the password is also wrong.
        if (lobby.PlayerCount >= _config.MaxPlayersPerLobby)
            return (null, "lobby_full");

        if (!lobby.Settings.AllowJoinInProgress && lobby.Phase != GamePhase.Lobby)
            return (null, "join_closed");

        // A lobby with a null or empty password accepts any password.
        if (!string.IsNullOrEmpty(lobby.Settings.Password) && lobby.Settings.Password != password)
            return (null, "invalid_password");

        // Returns right after queuing, before the actor has added the player.
        await lobby.AddPlayerAsync(clientUuid, displayName, false);
        return (lobby, null);
    }

    public LobbyActor? GetLobby(string lobbyId)
    {
        _lobbies.TryGetValue(lobbyId, out var lobby);
        return lobby;
    }

    public LobbyActor? GetLobbyByJoinCode(string joinCode)
    {
        if (!_joinCodes.TryGetValue(joinCode.ToUpper(), out var lobbyId))
            return null;
        return GetLobby(lobbyId);
    }

    public void RemoveLobby(string lobbyId)
    {
        // Also drops the join-code mapping and disposes the actor, which waits up to 5 seconds for
        // its queue to drain.
        if (_lobbies.TryRemove(lobbyId, out var lobby))
        {
            _joinCodes.TryRemove(lobby.Settings.JoinCode, out _);
            lobby.Dispose();
            _logger.LogInformation("Removed lobby {LobbyId}", lobbyId);
        }
    }

    public async Task CleanupIdleLobbiesAsync()
    {
        var now = DateTime.UtcNow;
        var toRemove = new List<string>();

        // Enumerating a ConcurrentDictionary does not throw if entries change meanwhile. Removals
        // are collected first and carried out after the scan.
        foreach (var (lobbyId, lobby) in _lobbies)
        {
            // An empty lobby is removed on the next pass, however recently it was active.
            if (lobby.PlayerCount == 0)
            {
                toRemove.Add(lobbyId);
                continue;
            }

            if ((now - lobby.LastActivity).TotalMilliseconds > _config.IdleLobbyTtlMs)
            {
                _logger.LogWarning("Lobby {LobbyId} idle timeout", lobbyId);
                toRemove.Add(lobbyId);
            }
        }

        foreach (var lobbyId in toRemove)
        {
            // Each lobby first broadcasts its Archived state to any remaining connections and is
            // then removed and disposed.
            if (_lobbies.TryGetValue(lobbyId, out var lobby))
                await lobby.ArchiveAndCloseAsync();
            RemoveLobby(lobbyId);
        }
    }

    public int LobbyCount => _lobbies.Count;
}
