using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Extension methods for ILogger to create typed loggers.
/// </summary>
public static class LoggerExtensions
{
    public static ILogger<T> CreateLogger<T>(this ILogger logger)
    {
        return (logger as ILogger<T>) ?? throw new InvalidOperationException("Cannot create typed logger");
    }
}
