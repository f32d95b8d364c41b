/*
 * Starts error reporting, tracing and logging for the plugin and tears them down again. Initialize
 * sets up Sentry first, because the logger's Sentry provider is later told not to initialize it a
 * second time. It then builds a tracer provider listening to the "ZenriLio" activity source and a
 * logger factory whose logger replaces Telemetry.Logger. Axiom exporters for traces and for logs
 * are added only when their endpoints are set. Shutdown disposes the three handles that Initialize
 * stores in static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ZenriLio.Core;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Sentry;
using Sentry.Extensibility;
using Sentry.Extensions.Logging;
using Sentry.OpenTelemetry;
using Env = ZenriLio.Core.EnvironmentConfig;

namespace ZenriLio.Observability;

public static class Setup
{
    /// <summary>
    /// These stay null until Initialize runs, so Shutdown's null-conditional calls do nothing if
    /// Initialize never ran.
    /// </summary>
    private static IDisposable? _sentry;
    private static TracerProvider? _tracerProvider;
    private static ILoggerFactory? _loggerFactory;

    public static void Initialize()
    {
        // Sentry
        _sentry = SentrySdk.Init(o =>
        {
            o.Dsn = Env.SentryDsn;
            o.Environment = Env.Environment;
            o.Release = ClientIdentity.PluginVersion;
            o.AttachStacktrace = true;
            o.AutoSessionTracking = true;
            o.EnableLogs = true;
            // Uses one scope for the whole process rather than a scope per async flow, so the tags
            // set below apply to events from any thread.
            o.IsGlobalModeEnabled = true;
            o.SendDefaultPii = false;
            // A rate of 1.0 keeps every trace rather than a sample of them.
            o.TracesSampleRate = 1.0;
            // Switches Sentry to take its spans from OpenTelemetry, which pairs with AddSentry on
            // the tracer builder below.
            o.UseOpenTelemetry(false);

            // Trace through our own FenmetixHttpClient instead.
            o.DisableSentryHttpMessageHandler = true;
        });

        // Tag every Sentry event with the client identity that also appears
        // on Logs and Traces.
        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("fenmetix.rhino.plugin_version", ClientIdentity.PluginVersion);
            scope.SetTag("fenmetix.rhino.rhino_version", ClientIdentity.RhinoVersion);
            scope.SetTag("fenmetix.rhino.platform", ClientIdentity.Platform);
            scope.SetTag("fenmetix.rhino.env", ClientIdentity.Env);
        });

        // Tracing: spans from the "ZenriLio" source go to Sentry via
        // Sentry.OpenTelemetry and, when configured, to Axiom over OTLP.
        var tracerBuilder = Sdk.CreateTracerProviderBuilder()
            .SetResourceBuilder(BuildResource())
            .AddSource("ZenriLio")
            .AddSentry();
        // A null or empty endpoint skips the OTLP exporter, and traces then go only to Sentry.
        if (!string.IsNullOrEmpty(Env.AxiomTracesEndpoint))
        {
            tracerBuilder.AddOtlpExporter(otlp =>
            {
                otlp.Endpoint = new Uri(Env.AxiomTracesEndpoint);
                otlp.Protocol = OtlpExportProtocol.HttpProtobuf;
                // Unlike the log exporter below, headers are set here only when a token exists,
                // and the dataset header is left out together with it.
                if (!string.IsNullOrEmpty(Env.AxiomToken))
                    otlp.Headers = $"Authorization=Bearer {Env.AxiomToken},X-Axiom-Dataset={Env.AxiomTracesDataset}";
            });
        }
        // Telemetry.Source spans are recorded only from this point, once the built provider
        // listens to the source.
        _tracerProvider = tracerBuilder.Build();

        // Logging: Telemetry.Logger writes Sentry Logs and OTLP Logs to Axiom.
        _loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.AddSentry(o =>
            {
                o.InitializeSdk = false; // already initialized above
                o.EnableLogs = true;
            });
            if (!string.IsNullOrEmpty(Env.AxiomLogsEndpoint))
            {
                builder.AddOpenTelemetry(otel =>
                {
                    // Gives logs the same service name and identity attributes as the spans.
                    otel.SetResourceBuilder(BuildResource());
                    otel.AddOtlpExporter(exporter =>
                    {
                        exporter.Endpoint = new Uri(Env.AxiomLogsEndpoint);
                        exporter.Protocol = OtlpExportProtocol.HttpProtobuf;
                        exporter.Headers = $"Authorization=Bearer {Env.AxiomToken},X-Axiom-Dataset={Env.AxiomLogsDataset}";
                    });
                });
            }
        });
        // Replaces the NullLogger default, so log calls made before this line are dropped.
        Telemetry.Logger = _loggerFactory.CreateLogger("ZenriLio");

        // Unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            SentrySdk.CaptureException((Exception)e.ExceptionObject);
        // Fires when a faulted task is collected without its exception ever being read.
        TaskScheduler.UnobservedTaskException += (_, e) => SentrySdk.CaptureException(e.Exception);
    }

    // Dataset routing happens via the per-signal exporter headers above.
    private static ResourceBuilder BuildResource() => ResourceBuilder.CreateDefault()
        .AddService("zenrilio", serviceVersion: ClientIdentity.PluginVersion)
        .AddAttributes(new Dictionary<string, object>
        {
            ["fenmetix.rhino.plugin_version"] = ClientIdentity.PluginVersion,
            ["fenmetix.rhino.rhino_version"] = ClientIdentity.RhinoVersion,
            ["fenmetix.rhino.platform"] = ClientIdentity.Platform,
            ["fenmetix.rhino.env"] = ClientIdentity.Env,
            ["deployment.environment.name"] = ClientIdentity.Env,
        });

    /// <summary>
    /// The logger factory and tracer provider are disposed before Sentry, so their exporters,
    /// including the Sentry ones, can flush while the SDK is still open.
    /// </summary>
    public static void Shutdown()
    {
        _loggerFactory?.Dispose();
        _tracerProvider?.Dispose();
        _sentry?.Dispose();
    }
}

/// <summary>
/// Sentry transport that discards every envelope.
/// </summary>
internal sealed class NoOpTransport : ITransport
{
    /// <summary>
    /// Completes at once without sending anything, so every envelope given to this transport is
    /// dropped.
    /// </summary>
    public Task SendEnvelopeAsync(
        Sentry.Protocol.Envelopes.Envelope envelope,
        CancellationToken cancellationToken = default) => Task.CompletedTask;
}
