namespace DraneZa.Server;

/// <summary>
/// Jednoduchý rate limiter s posuvným časovým oknem
/// </summary>
public class RateLimiter
{
    private readonly int _maxRequests;
    private readonly TimeSpan _window;
    private readonly Queue<DateTime> _requests = new();
    private readonly object _lock = new();

    public RateLimiter(int maxRequests, TimeSpan window)
    {
        _maxRequests = maxRequests;
        _window = window;
    }

    /// <summary>
    /// Zkusí získat povolení pro request. Vrací true pokud je povoleno.
    /// </summary>
    public bool TryAcquire()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var windowStart = now - _window;

            // Odebrat staré requesty mimo okno
            while (_requests.Count > 0 && _requests.Peek() < windowStart)
            {
                _requests.Dequeue();
            }

            if (_requests.Count >= _maxRequests)
            {
                return false;
            }

            _requests.Enqueue(now);
            return true;
        }
    }
}
