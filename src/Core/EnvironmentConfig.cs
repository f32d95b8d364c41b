using System.Reflection;

namespace ZenriLio.Core
{
    public static class EnvironmentConfig
    {
        /// <summary>
        /// Deployment lane the plugin ships against. This constant is stamped
        /// on outbound requests as `zenrilio-env`.
        /// </summary>
        public const string Environment = "production";

        /// <summary>
        /// Sentry DSN.
        /// </summary>
        public const string SentryDsn =
            "YOUR_SENTRY_DSN";

        // ── OTLP (Axiom) ──────────────────────────────────────────────────

        /// <summary>OTLP traces endpoint.</summary>
        public const string AxiomTracesEndpoint = "https://api.axiom.co/v1/traces";
        /// <summary>OTLP logs endpoint.</summary>
        public const string AxiomLogsEndpoint = "https://api.axiom.co/v1/logs";
        /// <summary>
        /// Axiom ingest token.
        /// </summary>
        public const string AxiomToken =
            "YOUR_AXIOM_TOKEN";

        /// <summary>
        /// Axiom dataset receiving span exports.
        /// </summary>
        public const string AxiomTracesDataset = "fenmetix-traces";
        /// <summary>
        /// Axiom dataset receiving ILogger exports from the plugin process.
        /// </summary>
        public const string AxiomLogsDataset = "zenrilio-logs";

        /// <summary>Plugin version, read from the embedded AssemblyInformationalVersion.</summary>
        public static string PluginVersion
        {
            get
            {
                return typeof(EnvironmentConfig).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? "unknown";
            }
        }

        public static string WebViewBaseUrl
        {
            get
            {
                return System.Environment.GetEnvironmentVariable("ZENRILIO_WEBVIEW_BASE_URL") ?? "https://app.example";
            }
        }

        public static string ApiBaseUrl
        {
            get
            {
                return System.Environment.GetEnvironmentVariable("ZENRILIO_API_BASE_URL") ?? "https://app-server.example";
            }
        }
        /// <summary>
        /// True in Debug builds — set when the plugin is compiled with the
        /// `DEBUG` symbol.
        /// </summary>
        public static bool IsDebugBuild
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }
    }
}
