/*
 * Gives any ILogger a CreateLogger<T>: a logger that is also a factory creates it, otherwise a
 * shared factory that only writes to the console does.
 */
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

public static class LoggerExtensions
{
    private static readonly ILoggerFactory ConsoleLoggerFactory = LoggerFactory.Create(builder => builder.AddConsole());

    public static ILogger<T> CreateLogger<T>(this ILogger logger)
    {
        if (logger is ILoggerFactory factory)
        {
            return factory.CreateLogger<T>();
        }
        return ConsoleLoggerFactory.CreateLogger<T>();
    }
}
