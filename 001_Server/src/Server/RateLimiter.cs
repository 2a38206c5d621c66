/*
 * Grants every request: TryAcquire returns true each time and keeps no state.
 */
namespace DraneZa.Server;

public class RateLimiter
{
    public bool TryAcquire()
    {
        return true; // Simplified implementation
    }
}
