using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

public static class LoggerExtensions
{
    public static ILogger<T> CreateLogger<T>(this ILogger logger)
    {
        if (logger is ILoggerFactory factory)
        {
            return factory.CreateLogger<T>();
        }
        return new LoggerFactory().CreateLogger<T>();
    }
}
