/*
 * Keeps the server's lobbies in concurrent maps keyed by lobby id, alongside maps from join code
 * to lobby id and to expiry time, plus one join rate limiter per client IP. CreateLobbyAsync
 * builds settings from the request with config defaults, stores the actor, registers its code and
 * then adds the owner. JoinLobbyAsync resolves an uppercased code through rate limit, expiry,
 * password, phase and capacity checks before adding the player. Cleanup archives and removes idle
 * lobbies, then drops expired codes; RemoveLobby clears both code maps and disposes the actor.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Správce všech lobby na serveru.
/// Zodpovídá za vytváření, vyhledávání a mazání lobby.
/// </summary>
public class LobbyManager
{
    /// <summary>
    /// Lobby actors by lobby id; lookups by id, the counts and the idle cleanup all read this map.
    /// </summary>
    private readonly ConcurrentDictionary<string, LobbyActor> _lobbies = new();
    /// <summary>
    /// Keys are uppercase because generated codes use only uppercase letters and digits; lookups
    /// uppercase their input, so "abc234" matches "ABC234".
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _joinCodes = new();
    /// <summary>
    /// Set at creation to now plus JoinCodeTtlMs; expired entries are removed on a join attempt or
    /// in cleanup, and GetLobbyByJoinCode does not consult this map.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _codeExpiry = new();
    private readonly ConcurrentDictionary<string, RateLimiter> _joinRateLimiters = new();
    
    private readonly ServerConfig _config;
    private readonly ILogger<LobbyManager> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly StatsDb _statsDb;
    private readonly Persistence _persistence;
    private readonly OverpassService _overpassService;
    
    /// <summary>
    /// 31 characters, so each random byte is reduced modulo 31 in GenerateJoinCode.
    /// </summary>
    private const string JoinCodeChars = "23456789ABCDEFGHJKMNPQRSTUVWXYZ"; // Bez nejednoznačných znaků

    public LobbyManager(ServerConfig config, ILoggerFactory loggerFactory, StatsDb statsDb, Persistence persistence, OverpassService overpassService)
    {
        _config = config;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<LobbyManager>();
        _statsDb = statsDb;
        _persistence = persistence;
        _overpassService = overpassService;
    }

    /// <summary>
    /// Vytvoří nové lobby a vrátí join code
    /// </summary>
    public async Task<(LobbyActor? Lobby, string? JoinCode, string? Error)> CreateLobbyAsync(
        string ownerId, 
        string ownerName, 
        CreateLobby request)
    {
        // The "N" format gives 32 hex digits without dashes; only the first 16 become the lobby
        // id.
        var lobbyId = Guid.NewGuid().ToString("N")[..16];
        var joinCode = GenerateJoinCode();

        // Zero or negative request values fall back to defaults: ImpostorCount 0 takes
        // DefaultImpostorCount, PlayAreaRadius 0 becomes 500 metres; joining mid-game is off and
        // map data starts empty.
        var settings = new LobbySettings
        {
            LobbyId = lobbyId,
            JoinCode = joinCode,
            Password = request.Password,
            PlayAreaCenter = request.PlayAreaCenter ?? new Position(50.0, 14.0), // Default Prague
            PlayAreaRadius = request.PlayAreaRadius > 0 ? request.PlayAreaRadius : 500,
            ImpostorCount = request.ImpostorCount > 0 ? request.ImpostorCount : _config.DefaultImpostorCount,
            TaskCount = request.TaskCount > 0 ? request.TaskCount : _config.DefaultTaskCount,
            TiePolicy = _config.DefaultTiePolicy,
            EmergencyMeetingCooldownMs = _config.EmergencyMeetingCooldownMs,
            MaxEmergencyMeetingsPerPlayer = _config.MaxEmergencyMeetingsPerPlayer,
            AllowJoinInProgress = false,
            MapDataPayload = null,
            MapData = null,
            OverpassEnabled = _config.OverpassEnabled
        };

        var lobbyLogger = _loggerFactory.CreateLogger<LobbyActor>();
        var lobby = new LobbyActor(lobbyId, settings, _config, lobbyLogger, _statsDb, _persistence, _overpassService);
        
        // Přidat lobby
        if (!_lobbies.TryAdd(lobbyId, lobby))
        {
            // TryAdd fails only when the id is already present; then no code is registered and no
            // owner is added.
            return (null, null, "Nepodařilo se vytvořit lobby");
        }

        // The code and its expiry are written only after the lobby is stored, and the owner is
        // added last.
        _joinCodes[joinCode] = lobbyId;
        _codeExpiry[joinCode] = DateTime.UtcNow.AddMilliseconds(_config.JoinCodeTtlMs);

        // Přidat ownera
        await lobby.AddPlayerAsync(ownerId, ownerName, isOwner: true);

        _logger.LogInformation("Lobby {LobbyId} vytvořeno, join code: {JoinCode}", lobbyId, joinCode);

        return (lobby, joinCode, null);
    }

    /// <summary>
    /// Připojí hráče k lobby pomocí join code
    /// </summary>
    public async Task<(LobbyActor? Lobby, string? Error)> JoinLobbyAsync(
        string clientIp,
        string clientUuid,
        string displayName,
        string joinCode,
        string? password)
    {
        // Rate limiting podle IP
        var limiter = _joinRateLimiters.GetOrAdd(clientIp, _ => new RateLimiter(_config.JoinRateLimitPerMinute, TimeSpan.FromMinutes(1)));
        // The limiter is taken before any other check, so attempts with a bad code or password
        // also use up the per-minute allowance.
        if (!limiter.TryAcquire())
        {
            return (null, "Příliš mnoho pokusů o připojení. Počkej chvíli.");
        }

        // Najít lobby podle join code
        if (!_joinCodes.TryGetValue(joinCode.ToUpperInvariant(), out var lobbyId))
        {
            return (null, "Neplatný join code");
        }

        // Zkontrolovat expiraci
        if (_codeExpiry.TryGetValue(joinCode.ToUpperInvariant(), out var expiry) && expiry < DateTime.UtcNow)
        {
            // Only the code is dropped; the lobby stays in _lobbies and can still be reached by
            // id.
            _joinCodes.TryRemove(joinCode.ToUpperInvariant(), out _);
            _codeExpiry.TryRemove(joinCode.ToUpperInvariant(), out _);
            return (null, "Join code vypršel");
        }

        if (!_lobbies.TryGetValue(lobbyId, out var lobby))
        {
            // Reached when the code still maps to an id that is no longer in _lobbies.
            return (null, "Lobby již neexistuje");
        }

        // A null or empty password means none is required; otherwise the comparison is exact and
        // case-sensitive, and a null supplied password fails.
        if (!string.IsNullOrEmpty(lobby.Settings.Password) && lobby.Settings.Password != password)
        {
            return (null, "Špatné heslo");
        }

        // Outside the Lobby phase a join passes only with AllowJoinInProgress, which
        // CreateLobbyAsync sets to false.
        if (lobby.Phase != GamePhase.Lobby && !lobby.Settings.AllowJoinInProgress)
        {
            return (null, "Hra již probíhá");
        }

        // The count is read before AddPlayerAsync, not together with it.
        if (lobby.PlayerCount >= _config.MaxPlayersPerLobby)
        {
            return (null, "Lobby je plné");
        }

        // Přidat hráče
        await lobby.AddPlayerAsync(clientUuid, displayName, isOwner: false);
        
        _logger.LogInformation("Hráč {ClientUuid} se připojil do lobby {LobbyId}", clientUuid, lobbyId);
        
        return (lobby, null);
    }

    /// <summary>
    /// Získat lobby podle ID
    /// </summary>
    public LobbyActor? GetLobby(string lobbyId)
    {
        // Returns null when the id is unknown.
        _lobbies.TryGetValue(lobbyId, out var lobby);
        return lobby;
    }

    /// <summary>
    /// Získat lobby podle join code
    /// </summary>
    public LobbyActor? GetLobbyByJoinCode(string joinCode)
    {
        // Expiry is not checked here, unlike in JoinLobbyAsync.
        if (_joinCodes.TryGetValue(joinCode.ToUpperInvariant(), out var lobbyId))
        {
            return GetLobby(lobbyId);
        }
        return null;
    }

    /// <summary>
    /// Získat všechna aktivní lobby ( synchronně, pro admin )
    /// </summary>
    public IEnumerable<LobbyActor> GetAllLobbies() => _lobbies.Values;

    /// <summary>
    /// Odebrat lobby (bez archivace - volat až po ArchiveAndCloseAsync)
    /// </summary>
    public void RemoveLobby(string lobbyId)
    {
        // Does nothing if the id is absent, so a repeated call is harmless.
        if (_lobbies.TryRemove(lobbyId, out var lobby))
        {
            var joinCode = lobby.Settings.JoinCode;
            _joinCodes.TryRemove(joinCode, out _);
            _codeExpiry.TryRemove(joinCode, out _);

            // The actor is disposed only after it has left all three maps.
            lobby.Dispose();
            _logger.LogInformation("Lobby {LobbyId} odstraněno", lobbyId);
        }
    }

    /// <summary>
    /// Periodický úklid neaktivních lobby
    /// </summary>
    public async Task CleanupIdleLobbiesAsync()
    {
        var now = DateTime.UtcNow;
        var idleThreshold = TimeSpan.FromMilliseconds(_config.IdleLobbyTtlMs);

        // Enumerating a ConcurrentDictionary while RemoveLobby deletes entries does not throw;
        // each idle lobby is archived before removal, as RemoveLobby expects.
        foreach (var (lobbyId, lobby) in _lobbies)
        {
            // With a 30-minute threshold, a lobby whose last activity was 45 minutes ago is
            // closed, and one idle for 10 minutes is kept.
            if (now - lobby.LastActivity > idleThreshold)
            {
                _logger.LogInformation("Ruším idle lobby {LobbyId}", lobbyId);
                await lobby.ArchiveAndCloseAsync();
                RemoveLobby(lobbyId);
            }
        }

        // Úklid propadlých join kódů
        foreach (var (code, expiry) in _codeExpiry)
        {
            // This also catches codes whose lobby is still active: the code goes, but the lobby
            // stays reachable by id.
            if (expiry < now)
            {
                _joinCodes.TryRemove(code, out _);
                _codeExpiry.TryRemove(code, out _);
            }
        }
    }

    private string GenerateJoinCode()
    {
        // Zjednodušeně: použít pár bytů z kryptografického RNG a mapovat na bezpečné znaky
        Span<byte> bytes = stackalloc byte[6];
        RandomNumberGenerator.Fill(bytes);
        
        var result = new StringBuilder(6);
        foreach (var b in bytes)
        {
            // Each byte from 0 to 255 picks one character by modulo; for example, byte 200 gives
            // 200 % 31 = 14, which is 'G'. Six bytes give a six-character code.
            result.Append(JoinCodeChars[b % JoinCodeChars.Length]);
        }
        
        var code = result.ToString();
        
        // Pokud kód již existuje rekurzivně znovu
        if (_joinCodes.ContainsKey(code))
        {
            // On a clash with a registered code it draws a new code, repeating until an unused one
            // appears.
            return GenerateJoinCode();
        }
        
        return code;
    }

    /// <summary>
    /// Statistiky serveru
    /// </summary>
    public int LobbyCount => _lobbies.Count;
    /// <summary>
    /// Walks every lobby and sums their player counts at the moment of the call.
    /// </summary>
    public int TotalPlayerCount => _lobbies.Values.Sum(l => l.PlayerCount);
}
