using System.IO;
using Fenvoria.Settings;
using Serilog;
using Serilog.Events;

namespace Fenvoria.Logging;

public static class Log
{
    private static ILogger? _logger;

    public static void Init()
    {
        AppPaths.EnsureDirs();
        var logPath = Path.Combine(AppPaths.Logs, "fenvoria-.log");
        // Until Init runs, _logger is null and the Info, Warn and Error calls are silently
        // dropped.
        _logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            // Output goes to the debugger output pane.
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            // Daily rolling files: Serilog inserts the date where "-" sits
            // (fenvoria-yyyyMMdd.log). Files roll over at 5 MB as well, and
            // only the last 7 files are kept.
            .WriteTo.File(
                path: logPath,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 5L * 1024 * 1024,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    /// <summary>
    /// The message is passed in as the template, so braces in interpolated text are parsed as
    /// Serilog placeholders.
    /// </summary>
    public static void Info(string msg) => _logger?.Write(LogEventLevel.Information, msg);
    public static void Warn(string msg) => _logger?.Write(LogEventLevel.Warning, msg);
    public static void Error(string msg) => _logger?.Write(LogEventLevel.Error, msg);
}
