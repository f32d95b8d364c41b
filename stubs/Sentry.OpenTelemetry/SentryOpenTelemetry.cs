// Stand-in for Sentry.OpenTelemetry: finished OpenTelemetry spans become Sentry transactions and child spans.
using System.Collections.Concurrent;
using System.Diagnostics;
using OpenTelemetry;
using OpenTelemetry.Trace;
using Sentry.Extensibility;

namespace Sentry.OpenTelemetry;

public static class SentryOpenTelemetryExtensions
{
    public static TracerProviderBuilder AddSentry(this TracerProviderBuilder builder) =>
        builder.AddProcessor(new SentrySpanProcessor());

    // Events captured inside a span join its trace; disableSentryTracing also turns off Sentry's own span sources.
    public static SentryOptions UseOpenTelemetry(this SentryOptions options, bool disableSentryTracing = false)
    {
        options.AddEventProcessor(new ActivityTraceEventProcessor());
        if (disableSentryTracing)
        {
            options.DisableSentryHttpMessageHandler = true;
            options.DisableDiagnosticSourceIntegration();
        }
        return options;
    }
}

internal sealed class SentrySpanProcessor : BaseProcessor<Activity>
{
    internal static readonly ConcurrentDictionary<ActivitySpanId, ISpan> Spans = new();

    public override void OnStart(Activity a)
    {
        Spans[a.SpanId] = a.ParentSpanId != default && Spans.TryGetValue(a.ParentSpanId, out var parent)
            ? parent.StartChild(a.OperationName)
            : SentrySdk.StartTransaction(new TransactionContext(a.DisplayName, a.OperationName,
                new SpanId(a.SpanId.ToHexString()),
                a.ParentSpanId == default ? null : new SpanId(a.ParentSpanId.ToHexString()),
                SentryId.Parse(a.TraceId.ToHexString())));
    }

    public override void OnEnd(Activity a)
    {
        if (!Spans.TryRemove(a.SpanId, out var span))
            return;
        // Tags are set after start, so the operation is settled here.
        span.Operation = a.GetTagItem("http.request.method") is null ? a.OperationName
            : a.Kind == ActivityKind.Server ? "http.server" : "http.client";
        if (span is ITransactionTracer t)
            t.Name = a.DisplayName;
        else
            span.Description = a.DisplayName;
        foreach (var (key, value) in a.TagObjects)
            span.SetTag(key, value?.ToString() ?? "");
        span.Finish(a.Status == ActivityStatusCode.Error ? SpanStatus.InternalError : SpanStatus.Ok);
    }
}

internal sealed class ActivityTraceEventProcessor : ISentryEventProcessor
{
    public SentryEvent? Process(SentryEvent e)
    {
        if (Activity.Current is { } a && SentrySpanProcessor.Spans.TryGetValue(a.SpanId, out var span))
        {
            e.Contexts.Trace.TraceId = span.TraceId;
            e.Contexts.Trace.SpanId = span.SpanId;
        }
        return e;
    }
}
