using ZenriLio.Core;
using Microsoft.Extensions.Logging;
using Rhino;

namespace ZenriLio.Observability;

/// <summary>
/// Writes plugin diagnostics to Rhino's command window, skipping lines below
/// <see cref="MinimumLevel"/>. Debug lines are only shown by default in debug builds;
/// lower <see cref="MinimumLevel"/> to see them while diagnosing a user-reported issue.
/// </summary>
public static class ConsoleLog
{
    /// <summary>
    /// Read on every write, so changing it takes effect at once.
    /// </summary>
    public static LogLevel MinimumLevel { get; set; } =
        EnvironmentConfig.IsDebugBuild ? LogLevel.Debug : LogLevel.Information;

    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Information, message);
    public static void Warning(string message) => Write(LogLevel.Warning, message);
    public static void Error(string message) => Write(LogLevel.Error, message);

    private static void Write(LogLevel level, string message)
    {
        // LogLevel values rise with severity, so this keeps MinimumLevel and above. Setting
        // LogLevel.None hides every line.
        if (level < MinimumLevel) return;
        RhinoApp.WriteLine(message);
    }
}
