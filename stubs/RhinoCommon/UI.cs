// Stand-in for RhinoCommon's Rhino.UI: the main window, docked panels, object-properties pages, the status bar,
// and a text view of what they show.
using System.Reflection;
using System.Text;
using Eto.Forms;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace Rhino.UI;

public static class RhinoEtoApp
{
    public static Form MainWindow { get; } = new() { Title = "Rhino" };
}

public enum PanelType { PerDoc, System }

public enum ShowPanelReason { Show, Hide }

public interface IPanel
{
    void PanelShown(uint documentSerialNumber, ShowPanelReason reason);

    void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);

    void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
}

public static class PanelIds
{
    public static Guid ObjectProperties { get; } = new("3b6e2c4d-6a0f-4c1e-9a51-7f0d8e2b4c11");
}

public static class Panels
{
    private sealed record Registration(Guid Id, Type Type, string Caption);

    // The dock bar holding the Properties panel; panels opened in it are "beside Properties".
    private static readonly Guid PropertiesDockBar = new("8d1f5a7e-2c93-4b60-b4e8-0a6c3f9d2e57");
    private static readonly List<Registration> Registered = [];
    private static readonly Dictionary<(uint, Guid), object> Instances = [];
    private static readonly List<ObjectPropertiesPage> Shown = [];
    internal static readonly List<ObjectPropertiesPage> Pages = [];

    // Rhino's window layout: the docked panels, remembered across sessions.
    private static PersistentSettings Layout => new("Rhino.json");

    public static void RegisterPanel(PlugIn plugin, Type type, string caption, Assembly iconAssembly, string iconResourceName, PanelType panelType)
    {
        using var icon = iconAssembly.GetManifestResourceStream(iconResourceName)
            ?? throw new ArgumentException($"Icon resource {iconResourceName} not found in {iconAssembly.GetName().Name}");
        Registered.Add(new(type.GUID, type, caption));
    }

    public static Guid PanelDockBar(Guid panelId) => panelId == PanelIds.ObjectProperties || IsOpen(panelId) ? PropertiesDockBar : Guid.Empty;

    public static bool OpenPanel(Guid dockBarId, Guid panelId, bool makeSelected)
    {
        if (dockBarId != PropertiesDockBar || Registered.Find(r => r.Id == panelId) is not { } panel) return false;
        if (!IsOpen(panelId)) Layout.SetString("OpenPanels", $"{Layout.GetString("OpenPanels", "")} {panelId}".Trim());
        RhinoApp.WriteLine($"{panel.Caption} panel docked beside Properties");
        var doc = RhinoDoc.ActiveDoc;
        if (Instances.TryGetValue((doc.RuntimeSerialNumber, panelId), out var shown)) (shown as IPanel)?.PanelShown(doc.RuntimeSerialNumber, ShowPanelReason.Show);
        else Instance(doc, panel);
        return true;
    }

    public static T? GetPanel<T>(RhinoDoc doc) where T : class =>
        Registered.Find(r => r.Type == typeof(T)) is { } panel ? (T)Instance(doc, panel) : null;

    // The shown panels of the document and, while objects are selected, the shown properties pages, as indented text.
    public static string Describe(RhinoDoc doc)
    {
        var text = new StringBuilder();
        foreach (var panel in Registered.Where(r => IsOpen(r.Id)))
        {
            text.AppendLine($"{panel.Caption} panel:");
            TextView.Render((Control)Instance(doc, panel), "  ", text);
        }
        foreach (var page in Shown)
        {
            text.AppendLine($"{page.EnglishPageTitle} properties page:");
            TextView.Render((Control)page.PageControl, "  ", text);
        }
        return text.ToString();
    }

    // Clicks the button or link of a shown page or panel whose text is the given one, or, in a row,
    // whose row's labels and text are (e.g. "Element 2 Update"); pages come first.
    internal static bool Click(RhinoDoc doc, string text)
    {
        var controls = Shown.Select(p => p.PageControl).Concat(Registered.Where(r => IsOpen(r.Id)).Select(r => Instance(doc, r)))
            .OfType<Container>().SelectMany(c => c.Children).ToList();
        var named = controls.OfType<ClickableControl>().Select(c => (Name: c.Text, Control: c)).Concat(
            from row in controls.OfType<StackLayout>()
            where row.Orientation == Orientation.Horizontal
            from c in row.Children.OfType<ClickableControl>()
            select (Name: string.Join(" ", row.Children.OfType<Label>().Select(l => l.Text).Append(c.Text)), Control: c));
        var hit = named.FirstOrDefault(n => n.Name.Trim().Equals(text, StringComparison.OrdinalIgnoreCase)).Control;
        hit?.PerformClick();
        return hit != null;
    }

    // Shows the pages that want the active document's selection, and updates them with it.
    internal static void UpdatePages(RhinoDoc doc)
    {
        if (doc != RhinoDoc.ActiveDoc) return;
        Shown.Clear();
        var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
        if (selected.Length == 0) return;
        var e = new ObjectPropertiesPageEventArgs(selected);
        foreach (var page in Pages.Where(p => p.ShouldDisplay(e)))
        {
            page.UpdatePage(e);
            Shown.Add(page);
        }
    }

    private static bool IsOpen(Guid panelId) => Layout.GetString("OpenPanels", "").Contains(panelId.ToString());

    // The document's instance of the panel; creating one of an open panel shows it.
    private static object Instance(RhinoDoc doc, Registration panel)
    {
        var key = (doc.RuntimeSerialNumber, panel.Id);
        if (Instances.TryGetValue(key, out var instance)) return instance;
        Instances[key] = instance = Activator.CreateInstance(panel.Type, doc.RuntimeSerialNumber)!;
        if (IsOpen(panel.Id)) (instance as IPanel)?.PanelShown(doc.RuntimeSerialNumber, ShowPanelReason.Show);
        return instance;
    }
}

public abstract class ObjectPropertiesPage
{
    public abstract string EnglishPageTitle { get; }
    public virtual string PageIconEmbeddedResourceString => "";
    public abstract object PageControl { get; }

    public virtual bool ShouldDisplay(ObjectPropertiesPageEventArgs e) => true;

    public virtual void UpdatePage(ObjectPropertiesPageEventArgs e) { }
}

public class ObjectPropertiesPageEventArgs(RhinoObject[] objects) : EventArgs
{
    public RhinoObject[] Objects { get; } = objects;
}

public class ObjectPropertiesPageCollection
{
    internal List<ObjectPropertiesPage> Pages { get; } = [];

    public void Add(ObjectPropertiesPage page) => Pages.Add(page);
}

// The message bar's progress meter; it keeps its state and shows nothing.
public static class StatusBar
{
    private static (int Lower, int Upper)? _range;
    private static int _position;

    public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
    {
        _range = (lowerLimit, upperLimit);
        _position = lowerLimit;
        return 1;
    }

    public static int UpdateProgressMeter(int position, bool absolute)
    {
        if (_range is not { } range) return 0;
        _position = Math.Clamp(absolute ? position : _position + position, range.Lower, range.Upper);
        return _position;
    }

    public static void HideProgressMeter() => _range = null;
}
