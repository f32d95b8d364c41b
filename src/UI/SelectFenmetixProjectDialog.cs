/*
 * Shows a modal dialog hosting a WebView that loads a project-list page, with client identity
 * passed in the URL query, and acts on JSON messages the page sends back. On Windows, once the
 * dialog is shown, it subscribes to WebView2's WebMessageReceived before navigating; on other
 * platforms, or if that subscription throws, a UITimer polls a page-side queue through script
 * instead. Both paths feed ParseMessage, which picks a message class from the "type" field and
 * hands it to ProcessMessage. Selecting a project updates the active document and closes the
 * dialog with Ok, while an auth token is stored in settings and the dialog stays open.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using ZenriLio.Commands;
using ZenriLio.Core;
using ZenriLio.Core.Data;
using ZenriLio.Messages;
using ZenriLio.Observability;
using Rhino;
using Rhino.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriLio.UI;

/// <summary>
/// Modal Eto dialog embedding a WebView that loads the Fenmetix project list.
/// On Windows uses WebView2 native bridge; on Mac uses polling bridge.
/// </summary>
public sealed class SelectFenmetixProjectDialog : Dialog<DialogResult>
{
    /// <summary>
    /// Set only by StartPolling; null means no polling is running, which Cleanup checks before
    /// stopping it.
    /// </summary>
    private UITimer? _pollingTimer;
    /// <summary>
    /// Created by CreateWebViewPanel during construction, so later methods dereference it with the
    /// null-forgiving operator.
    /// </summary>
    private WebView? _webView;

    private readonly Uri _targetUrl;

    public SelectFenmetixProjectDialog()
    {
        Title = "Fenmetix Connector";
        MinimumSize = new Size(600, 500);
        Size = new Size(1000, 700);
        Resizable = true;

        // Built once here; navigation to it happens only in OnShownAsync.
        _targetUrl = BuildTargetUrl();

        InitializeComponent();

        // The async lambda cannot surface exceptions to the caller, so OnShownAsync catches and
        // reports its own errors.
        Shown += async (_, _) => await OnShownAsync();
    }

    private static Uri BuildTargetUrl()
    {
        // The query becomes plugin_version=…&rhino_version=…&platform=…&env=…, and
        // ParseQueryString's collection URL-encodes each value in ToString.
        var builder = new UriBuilder(EnvironmentConfig.WebViewBaseUrl + "/rhino-to-fenmetix");
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["plugin_version"] = ClientIdentity.PluginVersion;
        query["rhino_version"]  = ClientIdentity.RhinoVersion;
        query["platform"]       = ClientIdentity.Platform;
        query["env"]            = ClientIdentity.Env;
        builder.Query = query.ToString() ?? string.Empty;
        return builder.Uri;
    }
    private async Task OnShownAsync()
    {
        try
        {
            // Windows: Setup bridge first, THEN navigate
            if (HostUtils.RunningOnWindows)
            {
                // Awaited so the message handler is attached before the Url is set below, and
                // messages the page posts right after loading reach it.
                await SetupWindowsBridgeAsync();
            }
            else
            {
                StartPolling();
            }
            _webView!.Url = _targetUrl;
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with nothing loaded.
            ConsoleLog.Error($"OnShown error: {ex.Message}");
            Telemetry.CaptureSentryException(ex, "webview_open");
        }
    }
    private async Task SetupWindowsBridgeAsync()
    {
        // ControlObject is used dynamically. Any failure here, including initialization errors
        // from EnsureCoreWebView2Async, falls to the catch and switches to polling.
        try
        {
            // Get the underlying WebView2 control
            dynamic ctrl = _webView!.ControlObject;
            
            // Ensure CoreWebView2 is initialized
            await ((Task)ctrl.EnsureCoreWebView2Async(null));
            
            // Get CoreWebView2
            var coreWebView2 = (CoreWebView2)ctrl.CoreWebView2;
            
            // Subscribe to web messages
            coreWebView2.WebMessageReceived += (_, args) =>
            {
                try
                {
                    var msg = args.TryGetWebMessageAsString();
                    // Blank or whitespace-only messages are ignored.
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        ParseMessage(msg);
                    }
                }
                catch (Exception ex)
                {
                    // Caught per message, so one bad message is logged and reported without
                    // affecting later ones.
                    ConsoleLog.Error($"WebMessage error: {ex.Message}");
                    Telemetry.CaptureSentryException(ex, "webview_message");
                }
            };
        }
        catch (Exception ex)
        {
            ConsoleLog.Warning($"WebView2 bridge setup failed: {ex.Message}; falling back to polling.");
            Telemetry.Logger.LogWarning(ex, "WebView2 bridge setup failed; falling back to polling");
            // After fallback, OnShownAsync still sets the Url, and the timer picks up messages
            // once the page defines its queue function.
            StartPolling();
        }
    }

    /// <summary>
    /// A single row with ScaleHeight lets the WebView fill the dialog as it resizes.
    /// </summary>
    private void InitializeComponent()
    {
        // Content: only the WebView, no header
        Content = new TableLayout
        {
            Padding = new Padding(10),
            Spacing = new Size(5, 5),
            Rows =
            {
                new TableRow
                {
                    ScaleHeight = true,
                    Cells =
                    {
                        new TableCell(CreateWebViewPanel())
                    }
                }
            }
        };
    }

    private Control CreateWebViewPanel()
    {
        _webView = new WebView();
        _webView.Navigated += (_, e) =>
        {
        };
        
        // Enable DevTools for debugging
        if (EnvironmentConfig.IsDebugBuild)
        {
            // Devtools are enabled only for debug builds.
            EnableDevTools();
        }
        
        return _webView;
    }
    
    private void EnableDevTools()
    {
        try
        {
            // On macOS, Preferences is read through reflection because the control is handled
            // dynamically. A missing property skips only the DeveloperExtrasEnabled step.
            dynamic controlObject = _webView!.ControlObject;
            
            if (HostUtils.RunningOnOSX)
            {
                // For macOS WebKit, read the Preferences property via reflection
                dynamic webViewType = controlObject.GetType();
                dynamic preferencesProperty = webViewType.GetProperty("Preferences");
                if (preferencesProperty != null)
                {
                    dynamic preferences = preferencesProperty.GetValue(controlObject);
                    preferences.DeveloperExtrasEnabled = true;
                }
                controlObject.Inspectable = true;
                ConsoleLog.Debug("Mac devtools enabled");
            }
            else if (HostUtils.RunningOnWindows)
            {
                // For WebView2, use CoreWebView2 then OpenDevToolsWindow
                _webView.DocumentLoaded += (sender, e) =>
                {
                    // This handler runs on every DocumentLoaded, so the devtools window is
                    // reopened after each navigation. Errors while CoreWebView2 is unavailable are
                    // silently ignored.
                    try
                    {
                        if (controlObject.CoreWebView2 != null)
                        {
                            controlObject.CoreWebView2.OpenDevToolsWindow();
                            ConsoleLog.Debug("Windows devtools opened");
                        }
                    }
                    catch { /* DevTools not available yet */ }
                };
            }
        }
        catch (Exception ex)
        {
            Telemetry.Logger.LogError(ex, "Could not enable devtools");
        }
    }

    private void StartPolling()
    {
        // An Interval of 0.1 seconds gives ten ticks per second, and each tick runs up to two
        // scripts on the UI thread.
        _pollingTimer = new UITimer { Interval = 0.1 };

        _pollingTimer.Elapsed += (_, _) =>
        {
            try
            {
                // Checking first avoids calling processOutgoingRhinoMessage before the page script
                // defines it. The script returns the text 'true' or 'false'.
                var isReady = _webView!.ExecuteScript(
                    "return (typeof window.rhino !== 'undefined' && typeof window.rhino.processOutgoingRhinoMessage === 'function') ? 'true' : 'false';");

                if (isReady != null && isReady.ToLower() == "true")
                {
                    // Each tick calls the function once and parses whatever it returns; a returned
                    // JSON null is dropped later in ParseMessage.
                    var msg = _webView.ExecuteScript("return window.rhino.processOutgoingRhinoMessage();");
                    if (msg != null && !string.IsNullOrWhiteSpace(msg))
                    {
                                    ParseMessage(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Debug level because a persistent error would repeat on every tick.
                Telemetry.Logger.LogDebug(ex, "Error polling webview");
            }
        };

        _pollingTimer.Start();
    }

    private void ParseMessage(string jsonMessage)
    {
        try
        {
            JToken tok;
            try
            {
                // If the text is not valid JSON, the catch below treats it as the escaped body of
                // a JSON string. For example, {\"type\":\"auth-token\"} is wrapped in quotes,
                // unescaped to {"type":"auth-token"}, and then parsed.
                tok = JToken.Parse(jsonMessage);
            }
            catch (JsonException)
            {
                // JS may have sent a double-stringified message
                var unwrapped = JsonConvert.DeserializeObject<string>($"\"{jsonMessage}\"");
                if (unwrapped is null) return;
                tok = JToken.Parse(unwrapped);
            }

            // For example, the text "null" parses to a Null token, which means the page had
            // nothing queued.
            if (tok.Type == JTokenType.Null) return;  // bridge had nothing queued
            if (tok.Type != JTokenType.Object)
            {
                Telemetry.Logger.LogWarning("Expected object but got: {tokenType}", tok.Type);
                return;
            }

            var obj = (JObject)tok;
            var typeStr = obj["type"]?.ToString();
            // The type match is case-sensitive, and any other type value yields null, so the
            // message is dropped without logging.
            BaseMessage? message = typeStr switch
            {
                "select-project" => obj.ToObject<ProjectSelectedMessage>(),
                "auth-token"     => obj.ToObject<AuthTokenMessage>(),
                _                => null
            };

            if (message is null) return;
            ProcessMessage(message);
        }
        catch (JsonException ex)
        {
            Telemetry.Logger.LogWarning(ex, "Failed to parse webview message");
            // Only the length is logged, not the message content, which may contain a token.
            Telemetry.Logger.LogDebug("Raw message length: {length}", jsonMessage?.Length ?? 0);
            Telemetry.CaptureSentryException(ex, "parse_message");
        }
    }

    private void ProcessMessage(BaseMessage message)
    {
        switch (message)
        {
            case ProjectSelectedMessage projectMsg:
                // With no active document, nothing is stored, but the dialog still closes with Ok.
                var doc = RhinoDoc.ActiveDoc;
                if (doc is not null)
                {
                    var existingProjectId = doc.GetProjectId();
                    // Existing Fenmetix data is cleared only when a different project id is
                    // already set. The comparison ignores case, so an existing "ABC" and a new
                    // "abc" count as the same project and keep the data.
                    if (!string.IsNullOrEmpty(existingProjectId) &&
                        !string.Equals(existingProjectId, projectMsg.ProjectId, StringComparison.OrdinalIgnoreCase))
                    {
                        FenmetixElementUpdateHelper.ClearAllFenmetixData(doc);
                    }

                    doc.SetProject(projectMsg.ProjectId, projectMsg.ProjectName);
                    FenmetixPanel.Refresh(doc);
                }
                ConsoleLog.Info($"Selected project: {projectMsg.ProjectName}");
                Close(DialogResult.Ok);
                break;

            case AuthTokenMessage authMsg:
                // The dialog stays open after sign-in so the user can go on to pick a project.
                FenmetixCore.Singleton.Settings.UserToken = authMsg.Token;
                ConsoleLog.Info($"Signed in to Fenmetix as {authMsg.UserName} ({authMsg.UserEmail})");
                break;

            default:
                Telemetry.Logger.LogWarning("Unknown message type: {messageType}", message.Type);
                break;
        }
    }

    public void Cleanup()
    {
        // A repeated call returns early because the field is reset to null after disposal.
        if (_pollingTimer is null) return;
        _pollingTimer.Stop();
        _pollingTimer.Dispose();
        _pollingTimer = null;
    }
}
