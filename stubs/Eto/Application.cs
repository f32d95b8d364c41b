// Stand-in for Eto.Forms' Application (the UI loop, fed by typed lines), UITimer, and WebView backed by headless Chromium through PuppeteerSharp.
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using PuppeteerSharp;

namespace Eto.Forms;

public sealed class Application
{
    private readonly LinkedList<string> _lines = new();
    private readonly List<Window> _modals = [];
    private readonly Lock _browserLock = new();
    private IBrowser? _browser;
    private string? _profileDir;

    private Application() { }

    public static Application Instance { get; } = new();

    // False while more typed lines may still come.
    public bool InputEnded { get; set; } = true;

    public Window? ModalDialog
    {
        get { lock (_modals) return _modals.LastOrDefault(); }
    }

    internal List<UITimer> Timers { get; } = [];

    public void QueueLine(string line)
    {
        lock (_lines) _lines.AddLast(line);
    }

    public bool TryTakeLine([MaybeNullWhen(false)] out string line)
    {
        lock (_lines)
        {
            line = _lines.First?.Value;
            if (line != null) _lines.RemoveFirst();
            return line != null;
        }
    }

    // Gives back a line that a closing dialog took but did not use.
    internal void ReturnLine(string line)
    {
        lock (_lines) _lines.AddFirst(line);
    }

    public void RunIteration()
    {
        var now = Environment.TickCount64;
        foreach (var timer in Timers.ToArray()) timer.Tick(now);
    }

    public void Open(string url) => Console.Out.WriteLine($"Open: {url}");

    public void Quit()
    {
        lock (_browserLock)
        {
            _browser?.CloseAsync().GetAwaiter().GetResult();
            _browser = null;
            if (_profileDir != null && Directory.Exists(_profileDir)) Directory.Delete(_profileDir, true);
            _profileDir = null;
        }
    }

    internal IBrowser Browser
    {
        get
        {
            lock (_browserLock)
            {
                if (_browser != null) return _browser;
                _profileDir = Directory.CreateTempSubdirectory("eto-webview-").FullName;
                _browser = Puppeteer.LaunchAsync(new LaunchOptions
                {
                    ExecutablePath = "/usr/bin/chromium",
                    Headless = true,
                    Browser = SupportedBrowser.Chrome,
                    Protocol = ProtocolType.Cdp,
                    Args =
                    [
                        "--no-sandbox", "--disable-background-networking", "--disable-component-update",
                        "--disable-sync", "--no-first-run", "--disable-gpu", $"--user-data-dir={_profileDir}",
                    ],
                }).GetAwaiter().GetResult();
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Quit();
                return _browser;
            }
        }
    }

    internal void PushModal(Window dialog)
    {
        lock (_modals) _modals.Add(dialog);
    }

    internal void PopModal(Window dialog)
    {
        lock (_modals) _modals.Remove(dialog);
    }
}

public class UITimer : IDisposable
{
    private long _due;
    private bool _started;

    // Seconds between ticks.
    public double Interval { get; set; } = 1;

    public event EventHandler<EventArgs>? Elapsed;

    public void Start()
    {
        _due = Environment.TickCount64 + (long)(Interval * 1000);
        if (!_started) Application.Instance.Timers.Add(this);
        _started = true;
    }

    public void Stop()
    {
        Application.Instance.Timers.Remove(this);
        _started = false;
    }

    public void Dispose() => Stop();

    internal void Tick(long now)
    {
        if (!_started || now < _due) return;
        _due = now + (long)(Interval * 1000);
        Elapsed?.Invoke(this, EventArgs.Empty);
    }
}

public class WebView : Control
{
    // Clicks the visible page element whose text is the given text: a clickable one first, else the innermost.
    private const string ClickTextScript = """
        const els = [...document.querySelectorAll('body *')].filter(e => e.getClientRects().length &&
            ((e.tagName == 'INPUT' ? e.value : e.innerText) || '').trim() == text);
        const el = els.find(e => e.matches('a,button,input,label,select,[role=button],[onclick]')) ?? els.at(-1);
        if (!el) return false;
        el.scrollIntoView();
        el.click();
        return true;
        """;

    // The text of the visible page elements, a line each: text nodes, and the values of inputs.
    private const string VisibleTextScript = """
        const lines = [];
        const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_ELEMENT | NodeFilter.SHOW_TEXT);
        for (let n; (n = walker.nextNode());) {
            const el = n.nodeType == Node.TEXT_NODE ? n.parentElement : n;
            const text = (n.nodeType == Node.TEXT_NODE ? n.textContent : el.tagName == 'INPUT' ? el.value : '').trim();
            if (text && el.getClientRects().length) lines.push(text);
        }
        return lines.join('\n');
        """;

    private IPage? _page;

    private IPage Page => _page ??= Application.Instance.Browser.NewPageAsync().GetAwaiter().GetResult();

    public object ControlObject => Page;

    public event EventHandler<EventArgs>? Navigated;
    public event EventHandler<EventArgs>? DocumentLoaded;

    public Uri Url
    {
        get => new(Page.Url);
        set
        {
            Page.GoToAsync(value.AbsoluteUri, WaitUntilNavigation.Load).GetAwaiter().GetResult();
            Navigated?.Invoke(this, EventArgs.Empty);
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
        }
    }

    // Runs the script as a function body; returns a string result as-is, other values as JSON, null for null/undefined.
    public string? ExecuteScript(string script) =>
        Page.EvaluateExpressionAsync<string?>(
            $"(() => {{ const r = (function() {{\n{script}\n}})(); return r == null ? null : typeof r == 'string' ? r : JSON.stringify(r); }})()")
            .GetAwaiter().GetResult();

    internal bool ClickText(string text) =>
        TryExecuteScript($"const text = {JsonSerializer.Serialize(text)};\n{ClickTextScript}") == "true";

    // Completes once the page has made no requests for a while, so that what a click started has shown.
    internal Task Settled() => Page.WaitForNetworkIdleAsync(new WaitForNetworkIdleOptions { IdleTime = 300 });

    internal string VisibleText(string indent) =>
        string.Concat((TryExecuteScript(VisibleTextScript) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => $"{indent}{line}{Environment.NewLine}"));

    // As ExecuteScript, but null while the page cannot run scripts (e.g. during a navigation).
    private string? TryExecuteScript(string script)
    {
        try
        {
            return ExecuteScript(script);
        }
        catch (PuppeteerException)
        {
            return null;
        }
    }

    public override void Dispose()
    {
        _page?.CloseAsync().GetAwaiter().GetResult();
        _page = null;
    }
}
