using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using OpenTelemetry;
using OpenTelemetry.Context.Propagation;
using OpenTelemetry.Trace;
using System.Diagnostics;
using ZenriLio.Observability;

namespace ZenriLio.Core;

/// <summary>
/// HTTP client handler that wraps each outbound request in a client span
/// and propagates the trace context via W3C traceparent + baggage headers
/// so the backend can correlate.
///
/// Callers unaffected: just plug it into <c>HttpClient</c> exactly like
/// any other <c>DelegatingHandler</c>.
/// </summary>
public sealed class FenmetixTracingHandler : DelegatingHandler
{
    public FenmetixTracingHandler(HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The span name uses only the method and path, so query strings stay out of it. With no
        // listener sampling the source the activity is null, and every later ?. call does nothing.
        using var activity = Telemetry.Source
            .StartActivity($"{request.Method} {request.RequestUri?.AbsolutePath}",
                ActivityKind.Client);
        activity?.SetTag("http.request.method", request.Method.Method);
        activity?.SetTag("url.full", request.RequestUri?.ToString());
        activity?.SetTag("server.address", request.RequestUri?.Host);

        try
        {
            // Propagate trace context + baggage through OpenTelemetry's
            // default text-map propagator (W3C tracecontext format).
            var context = new PropagationContext(
                activity?.Context ?? Activity.Current?.Context ?? default,
                OpenTelemetry.Baggage.Current);
            // Headers are injected even without an activity, falling back to the ambient activity
            // and then an empty context.
            OpenTelemetry.Context.Propagation.Propagators.DefaultTextMapPropagator
                .Inject(context, request, (req, key, value) =>
                {
                    req.Headers.TryAddWithoutValidation(key, value);
                });

            var response = await base.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            activity?.SetTag("http.response.status_code", (int)response.StatusCode);
            // Both 4xx and 5xx mark the span as failed, but the response is still returned rather
            // than thrown.
            if ((int)response.StatusCode >= 400)
            {
                activity?.SetStatus(ActivityStatusCode.Error, $"HTTP {(int)response.StatusCode}");
            }

            return response;
        }
        catch (Exception ex)
        {
            // Exceptions, cancellation included, are recorded and then rethrown with their
            // original stack.
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            activity?.RecordException(ex);
            throw;
        }
    }
}
