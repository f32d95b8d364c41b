// Stand-in for Eto.Forms controls, layouts and dialogs: nothing is drawn; the UI is kept as objects that a text host and tests can walk and operate.
using System.Text;
using Eto.Drawing;

namespace Eto.Forms;

public enum Orientation { Horizontal, Vertical }
public enum HorizontalAlignment { Left, Center, Right, Stretch }
public enum VerticalAlignment { Top, Center, Bottom, Stretch }
public enum TextAlignment { Left, Center, Right }
public enum WrapMode { None, Word }
public enum BorderType { Bezel, None }
public enum DialogResult { None, Ok }
public enum Keys { None, Escape }

public class KeyEventArgs(Keys key) : EventArgs
{
    public Keys Key { get; } = key;
}

public class Control : IDisposable
{
    public Size Size { get; set; }
    public int Width { get => Size.Width; set => Size = Size with { Width = value }; }
    public Size MinimumSize { get; set; }
    public Color BackgroundColor { get; set; }
    public string? Style { get; set; }

    public event EventHandler<KeyEventArgs>? KeyDown;

    internal void OnKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);

    /// <summary>
    /// Does nothing for a plain control here, while disposing an Eto control also releases its
    /// platform control.
    /// </summary>
    public virtual void Dispose() { }
}

public class TextControl : Control
{
    public string Text { get; set; } = "";
    public Color TextColor { get; set; }
    public Font? Font { get; set; }
}

public class Label : TextControl
{
    public WrapMode Wrap { get; set; } = WrapMode.Word;
    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
}

// What Button and LinkButton share: a Click raised when clicked.
public abstract class ClickableControl : TextControl
{
    public event EventHandler<EventArgs>? Click;

    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class Button : ClickableControl
{
    public Button() { }

    public Button(EventHandler<EventArgs> click) => Click += click;
}

public class LinkButton : ClickableControl
{
}

public class RadioButton : TextControl
{
    private readonly List<RadioButton> _group;
    private bool _checked;

    public RadioButton() => _group = [this];

    public RadioButton(RadioButton controller)
    {
        _group = controller._group;
        _group.Add(this);
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            if (value)
            {
                _group.ForEach(r => r._checked = false);
            }
            _checked = value;
        }
    }
}

// Style handlers of a container, applied to the controls in it whose Style matches.
public sealed class ControlStyles
{
    private readonly Container _owner;
    private readonly List<(string Style, Action<Control> Handler)> _handlers = [];

    internal ControlStyles(Container owner) => _owner = owner;

    public void Add<T>(string style, Action<T> handler) where T : Control
    {
        _handlers.Add((style, c => { if (c is T t) handler(t); }));
        Apply(_owner);
    }

    internal void Apply(Control root)
    {
        foreach (var c in root is Container k ? k.Children.Prepend(root) : [root])
        {
            foreach (var (style, handler) in _handlers)
            {
                if (c.Style == style) handler(c);
            }
        }
    }
}

public abstract class Container : Control
{
    protected Container() => Styles = new(this);

    public ControlStyles Styles { get; }
    public Padding Padding { get; set; }

    // Direct child controls in layout order.
    public abstract IEnumerable<Control> Controls { get; }

    // All descendants, depth first, in layout order.
    public IEnumerable<Control> Children =>
        Controls.SelectMany(c => c is Container k ? k.Children.Prepend(c) : [c]);

    public override void Dispose()
    {
        foreach (var c in Controls) c.Dispose();
    }
}

public class Panel : Container
{
    private Control? _content;

    public Control? Content
    {
        get => _content;
        set
        {
            _content = value;
            if (value != null) Styles.Apply(value);
        }
    }

    public override IEnumerable<Control> Controls => _content is null ? [] : [_content];
}

public class Scrollable : Panel
{
    public BorderType Border { get; set; }
    public bool ExpandContentWidth { get; set; } = true;
    public bool ExpandContentHeight { get; set; } = true;
}

public class TableCell(Control? control, bool scaleWidth = false)
{
    public Control? Control { get; set; } = control;
    public bool ScaleWidth { get; set; } = scaleWidth;

    public static implicit operator TableCell(Control? control) => new(control);
}

public class TableRow(params TableCell[] cells)
{
    public List<TableCell> Cells { get; } = [.. cells];
    public bool ScaleHeight { get; set; }
}

public class TableLayout : Container
{
    public Size Spacing { get; set; }
    public List<TableRow> Rows { get; } = [];

    public override IEnumerable<Control> Controls =>
        Rows.SelectMany(r => r?.Cells ?? []).Select(c => c?.Control).OfType<Control>();
}

public class StackLayoutItem(Control? control = null, bool expand = false)
{
    public Control? Control { get; set; } = control;
    public bool Expand { get; set; } = expand;

    public static implicit operator StackLayoutItem(Control? control) => new(control);
}

public class StackLayout : Container
{
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    public int Spacing { get; set; }
    public HorizontalAlignment HorizontalContentAlignment { get; set; }
    public VerticalAlignment VerticalContentAlignment { get; set; }
    public List<StackLayoutItem> Items { get; } = [];

    public override IEnumerable<Control> Controls => Items.Select(i => i?.Control).OfType<Control>();
}

// The text a text host prints for controls, indented: a row of controls on one line, labels as their text,
// buttons as [Text], links as <Text>, radios as ( ) Text / (o) Text.
public static class TextView
{
    public static void Render(Control control, string indent, StringBuilder text)
    {
        switch (control)
        {
            case StackLayout { Orientation: Orientation.Horizontal } row:
                var items = row.Children.Select(Text).OfType<string>().ToList();
                if (items.Count > 0) text.Append(indent).AppendLine(string.Join("  ", items));
                break;
            case Container container:
                foreach (var child in container.Controls) Render(child, container is Scrollable ? indent + "  " : indent, text);
                break;
            default:
                if (Text(control) is { } line) text.Append(indent).AppendLine(line);
                break;
        }
    }

    private static string? Text(Control control) => control switch
    {
        RadioButton r => $"({(r.Checked ? "o" : " ")}) {r.Text}",
        LinkButton l => $"<{l.Text}>",
        Button b => $"[{b.Text}]",
        Label { Text.Length: > 0 } l => l.Text,
        _ => null,
    };
}

public class Window : Panel
{
    public string Title { get; set; } = "";
    public bool Resizable { get; set; }
    public Size ClientSize { get; set; }

    internal bool IsClosed { get; set; }

    public event EventHandler<EventArgs>? Shown;

    internal void OnShown() => Shown?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Only marks the window closed, so that the loop in RunModal stops. No Closing or Closed event
    /// is raised and nothing is hidden, unlike Eto, whose Close closes the window and raises those
    /// events.
    /// </summary>
    public void Close() => IsClosed = true;
}

public class Form : Window
{
}

// Modal dialog driven by typed lines (see Application.QueueLine).
public abstract class Dialog : Window
{
    private const long WaitLimitMs = 60_000;
    // How long a typed line waits for a page element showing its text.
    private const long ChoiceWaitMs = 5_000;

    private Task? _pageSettled;

    public Button? AbortButton { get; set; }
    public Button? DefaultButton { get; set; }

    internal void RunModal()
    {
        var app = Application.Instance;
        IsClosed = false;
        app.PushModal(this);
        string? pending = null;
        try
        {
            OnShown();
            var view = new StringBuilder().AppendLine($"{Title} dialog:");
            TextView.Render(this, "  ", view);
            Console.Out.Write(view);
            var web = Children.OfType<WebView>().FirstOrDefault();
            _pageSettled = web?.Settled();
            var since = Environment.TickCount64;
            while (!IsClosed)
            {
                app.RunIteration();
                if (IsClosed) break;
                // The page's text is printed once it has settled, before the next line is taken.
                if (_pageSettled is { IsCompleted: false })
                {
                    Thread.Sleep(10);
                    continue;
                }
                if (_pageSettled != null)
                {
                    Console.Out.Write(web!.VisibleText("  "));
                    _pageSettled = null;
                }
                var ended = app.InputEnded;
                if (pending == null && app.TryTakeLine(out var line))
                {
                    pending = line;
                    since = Environment.TickCount64;
                }
                if (pending != null && Handle(pending, web))
                {
                    pending = null;
                    since = Environment.TickCount64;
                    continue;
                }
                if (pending == null && !ended)
                {
                    since = Environment.TickCount64;
                }
                else if (web == null)
                {
                    Close();
                }
                else if (pending != null && Environment.TickCount64 - since > ChoiceWaitMs)
                {
                    Console.Out.WriteLine($"Unknown choice: {pending}");
                    pending = null;
                }
                else if (Environment.TickCount64 - since > WaitLimitMs)
                {
                    Close();
                }
                Thread.Sleep(10);
            }
        }
        finally
        {
            app.PopModal(this);
            if (pending != null) app.ReturnLine(pending);
        }
    }

    // Returns false while the line waits for a page element showing its text.
    private bool Handle(string line, WebView? web)
    {
        var text = line.Trim();
        if (text.Length == 0)
        {
            DefaultButton?.PerformClick();
            return true;
        }
        var hit = Children.OfType<TextControl>().FirstOrDefault(c =>
            c is ClickableControl or RadioButton && string.Equals(c.Text.Trim(), text, StringComparison.OrdinalIgnoreCase));
        switch (hit)
        {
            case ClickableControl c:
                c.PerformClick();
                return true;
            case RadioButton r:
                r.Checked = true;
                return true;
        }
        if (text.Equals("Escape", StringComparison.OrdinalIgnoreCase))
        {
            OnKeyDown(new KeyEventArgs(Keys.Escape));
            if (!IsClosed) AbortButton?.PerformClick();
            return true;
        }
        if (web != null)
        {
            if (!web.ClickText(text)) return false;
            _pageSettled = web.Settled();
            return true;
        }
        Console.Out.WriteLine($"Unknown choice: {line}");
        return true;
    }
}

public class Dialog<T> : Dialog
{
    private T _result = default!;

    /// <summary>
    /// The owner is ignored. Rather than showing a native modal window as Eto does, the dialog is
    /// printed as text and driven by queued typed lines in RunModal until it closes. It returns the
    /// value given to Close(T), or default if it closed another way.
    /// </summary>
    public T ShowModal(Control? owner = null)
    {
        _result = default!;
        RunModal();
        return _result;
    }

    public void Close(T result)
    {
        _result = result;
        Close();
    }
}
