using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelvoZa.Configuration;

/// <summary>
/// Loggers for code that is not built by the service container. Before Initialize, loggers write
/// nowhere.
/// </summary>
public static class LogProvider
{
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;

    public static void Initialize(ILoggerFactory factory) => _factory = factory;

    public static ILogger CreateLogger(string? categoryName) => _factory.CreateLogger(categoryName ?? "TelvoZa");
}
