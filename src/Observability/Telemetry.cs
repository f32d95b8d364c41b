using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZenriLio.Core;
using Microsoft.Extensions.Logging;
using Rhino;

namespace ZenriLio.Observability;

public static class Telemetry
{
    /// <summary>
    /// Replaced by <see cref="Setup"/> during startup; no-op until then and
    /// when telemetry is disabled.
    /// </summary>
    public static ILogger Logger { get; internal set; } = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    // Emits nothing until Setup.Initialize subscribes a TracerProvider.
    private const string SourceName = "ZenriLio";
    public static readonly ActivitySource Source = new(SourceName, "");

    /// <summary>
    /// Wraps a command execution in a span so HTTP client spans nest under it.
    /// </summary>
    public static Activity? StartCommand(string operation)
    {
        // StartActivity returns null while nothing listens to the source, hence the null checks.
        // For example, "export" becomes a span named "export_command".
        var activity = Source.StartActivity(operation + "_command", ActivityKind.Internal);
        activity?.SetTag("fenmetix.command.name", operation);
        return activity;
    }

    /// <summary>
    /// Wraps a UI button handler in a span so it shows up on Sentry Performance.
    /// </summary>
    public static Activity? StartButton(string button)
    {
        // For example, "save" becomes a span named "ui.save".
        var activity = Source.StartActivity("ui." + button, ActivityKind.Internal);
        activity?.SetTag("fenmetix.ui.button", button);
        return activity;
    }

    /// <summary>
    /// Shows the error in Rhino's command window and reports it to Sentry. Use this for caught exceptions and
    /// to report anything to Sentry.
    /// </summary>
    public static void ReportException(Exception exception, string operation, IReadOnlyDictionary<string, object?>? context = null)
    {
        WriteConsoleError(exception);
        CaptureSentryException(exception, operation, context);
    }

    /// <summary>Captures an error in Sentry without writing to the command window.</summary>
    public static void CaptureSentryException(Exception exception, string operation, IReadOnlyDictionary<string, object?>? context = null)
    {
        // C# allows using on null, so no scope is opened when no context is given.
        using var scope = context is null ? null : Logger.BeginScope(context);
        // The operation is logged as a structured property, so "Upload" gives "Upload failed".
        // Sentry's logger provider turns Error entries into events.
        Logger.LogError(exception, "{operation} failed", operation);
    }

    /// <summary>
    /// Writes an error to Rhino's command window in the plugin's user-facing format.
    /// Use this for problems you can't capture in Sentry, for example an invalid selection.
    /// </summary>
    public static void WriteConsoleError(Exception exception)
    {
        // For example, a 404 gives "Error: <message> (status code: 404)". Other exceptions show
        // only the message.
        var message = exception is FenmetixApiException { StatusCode: { } code }
            ? $"Error: {exception.Message} (status code: {(int)code})"
            : $"Error: {exception.Message}";
        RhinoApp.WriteLine(message);
    }
}
