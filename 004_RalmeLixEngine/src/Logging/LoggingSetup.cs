/*
 * Builds the Serilog logger that writes every accepted event both to daily rolling files and to
 * the in-memory UI sink.
 */
using Serilog;
using Serilog.Events;
using RalmeLix.Engine.Persistence;

namespace RalmeLix.Engine.Logging;

public static class LoggingSetup
{
    /// <summary>Creates and configures the global Serilog logger.</summary>
    public static Serilog.Core.Logger CreateLogger(string logLevel, UiLogSink uiSink)
    {
        var level = ParseLevel(logLevel);

        // The minimum level filters events before they reach either sink, so the Verbose setting
        // on the UI sink passes everything that got through. Each file is capped at 1 GiB, and the
        // newest 14 files are kept.
        return new LoggerConfiguration()
            .MinimumLevel.Is(level)
            .Enrich.FromLogContext()
            .WriteTo.File(
                AppPaths.LogFilePattern,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 14)
            .WriteTo.Sink(uiSink, LogEventLevel.Verbose)
            .CreateLogger();
    }

    /// <summary>
    /// Matching ignores case, so "debug" gives Debug; unrecognised text gives Information.
    /// </summary>
    public static LogEventLevel ParseLevel(string level)
        => Enum.TryParse<LogEventLevel>(level, true, out var l) ? l : LogEventLevel.Information;
}
