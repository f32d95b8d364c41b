/*
 * Holds one process-wide instance that owns the plugin's settings and HTTP client; the private
 * constructor leaves Singleton as the only way to reach them.
 */
using System.Text.Json;
using ZenriLio.Messages;
using ZenriLio.UI;
using ZenriLio.Observability;
using ZenriLio.Core.Data;
using Eto.Forms;
using Microsoft.Extensions.Logging;
using Sentry.Extensions.Logging;
using Rhino;
using Rhino.UI;
using OtlpTrace = OpenTelemetry.Trace;
using Eto.Drawing;
using Newtonsoft.Json;
using NaturalSort.Extension;

namespace ZenriLio.Core
{
    public class FenmetixCore
    {
        public static FenmetixCore Singleton { get; } = new();
        public FenmetixSettings Settings { get; }
        public FenmetixHttpClient HttpClient { get; }

        private FenmetixCore()
        {
            Settings = new FenmetixSettings();
            // Settings is assigned first, so it is already set when the client receives this core.
            HttpClient = new FenmetixHttpClient(this);
        }
    }
}
