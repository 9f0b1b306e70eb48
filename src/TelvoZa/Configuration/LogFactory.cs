using System.IO;
using Microsoft.Extensions.Logging;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using TelvoZa.Services;

namespace TelvoZa.Configuration;

/// <summary>
/// The launcher's file log, written through NLog into the "logs" folder of the game data folder,
/// which a settings reset keeps.
/// </summary>
public static class LogFactory
{
    private static ILoggerFactory? _factory;

    public static string LogDirectory => Path.Combine(FileManager.GameDataPath, "logs");

    public static string LogFilePath => Path.Combine(LogDirectory, "launcher.log");

    public static ILoggerFactory CreateLoggerFactory()
    {
        var config = new LoggingConfiguration();
        var file = new FileTarget("file")
        {
            FileName = LogFilePath,
            Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}",
            // One earlier run's worth of log is kept beside the current one.
            ArchiveOldFileOnStartup = true,
            MaxArchiveFiles = 1
        };
        config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, file);
        _factory = LoggerFactory.Create(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Debug);
            builder.AddNLog(config);
        });
        return _factory;
    }

    /// <summary>
    /// Flushes and closes the log; safe to call more than once.
    /// </summary>
    public static void Shutdown()
    {
        _factory?.Dispose();
        _factory = null;
        NLog.LogManager.Shutdown();
    }
}
