using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZenriLio.Core;

/// <summary>
/// HTTP client handler that stamps every outbound request destined for the
/// Fenmetix API host with the plugin's identity, so the backend can tell which
/// plugin/Rhino/platform combination each user is running.
///
/// The headers are scoped to the API host so the plugin and Rhino versions
/// are not sent to S3 or anywhere else an upload might land.
/// </summary>
public sealed class FenmetixVersionHandler : DelegatingHandler
{
    // Read once per process, not per request.
    private static readonly string ApiHost = new Uri(EnvironmentConfig.ApiBaseUrl).Host;
    /// <summary>
    /// Built once per process, so a version read here stays fixed for the process lifetime.
    /// </summary>
    private static readonly string UserAgent =
        $"ZenriLio/{ClientIdentity.PluginVersion} (Rhino/{ClientIdentity.RhinoVersion}; {RuntimeInformation.OSDescription})";

    public FenmetixVersionHandler(HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var host = request.RequestUri?.Host;
        // Only the host is compared, ignoring case, port and scheme. Requests with no URI get no
        // identity headers.
        if (host != null && host.Equals(ApiHost, StringComparison.OrdinalIgnoreCase))
        {
            // This adds to, rather than replaces, any User-Agent value already on the request.
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);

            // Separate fields rather than one blob, so the server can read
            // each value without re-parsing.
            request.Headers.TryAddWithoutValidation("zenrilio-plugin-version", ClientIdentity.PluginVersion);
            request.Headers.TryAddWithoutValidation("zenrilio-rhino-version", ClientIdentity.RhinoVersion);
            request.Headers.TryAddWithoutValidation("zenrilio-platform", ClientIdentity.Platform);
            request.Headers.TryAddWithoutValidation("zenrilio-env", ClientIdentity.Env);
        }

        // Requests to any other host pass through unchanged.
        return base.SendAsync(request, cancellationToken);
    }
}
