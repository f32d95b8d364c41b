// Stand-in for RhinoCommon's Rhino namespace: RhinoApp (plug-in loading, command line, typed input), RhinoDoc, units, settings.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;
using Eto.Forms;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino;

public static class RhinoApp
{
    private static readonly Dictionary<string, Command> Commands = BuiltInCommands.All.ToDictionary(c => c.EnglishName, StringComparer.OrdinalIgnoreCase);
    // Tokens of a running script, read before typed lines (as Rhino macros are).
    private static readonly LinkedList<string> Macro = new();
    private static int _uiThread, _scriptDepth;
    private static bool _dispatching, _initialized;
    private static string _partial = "";
    internal static readonly List<PlugIn> PlugIns = [];
    internal static bool EchoInput = true;
    internal static Action? LineDone;

    /// <summary>
    /// A fixed version number; in Rhino this property reports the build that is running.
    /// </summary>
    public static Version Version { get; } = new(8, 12, 24282, 7001);

    public static event EventHandler? Initialized;

    /// <summary>
    /// Messages go to standard output here, one line each; RhinoApp.WriteLine in Rhino writes to
    /// the command-line history.
    /// </summary>
    public static void WriteLine(string message) => Console.Out.WriteLine(message);

    public static PlugIn LoadPlugIn(string assemblyPath)
    {
        _uiThread = Environment.CurrentManagedThreadId;
        var path = Path.GetFullPath(assemblyPath);
        var name = AssemblyName.GetAssemblyName(path).Name;
        var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
            ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
        if (PlugIns.Find(p => p.GetType().Assembly == asm) is { } loaded) return loaded;
        var types = asm.GetTypes().Where(t => !t.IsAbstract).ToList();
        var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn))))!;
        plugIn.Id = new Guid(asm.GetCustomAttribute<GuidAttribute>()!.Value);
        PlugIns.Add(plugIn);
        var error = "";
        if (plugIn.CallOnLoad(ref error) != LoadReturnCode.Success)
        {
            PlugIns.Remove(plugIn);
            throw new InvalidOperationException($"Unable to load {name}: {error}");
        }
        foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Command))))
        {
            var command = (Command)Activator.CreateInstance(t)!;
            Commands[command.EnglishName] = command;
        }
        var pages = new ObjectPropertiesPageCollection();
        plugIn.CallObjectPropertiesPages(pages);
        Panels.Pages.AddRange(pages.Pages);
        return plugIn;
    }

    public static void RaiseInitialized()
    {
        if (_initialized) return;
        _initialized = true;
        Initialized?.Invoke(null, EventArgs.Empty);
    }

    public static void Shutdown()
    {
        foreach (var p in PlugIns) p.CallOnShutdown();
        Application.Instance.Quit();
    }

    public static bool RunScript(string script, bool echo)
    {
        var tokens = Regex.Matches(script, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
        if (tokens.Count == 0) return false;
        var name = tokens[0].TrimStart('_', '-');
        if (!Commands.TryGetValue(name, out var command))
        {
            WriteLine($"Unknown command: {name}");
            return false;
        }
        for (var i = tokens.Count - 1; i > 0; i--) Macro.AddFirst(tokens[i]);
        if (echo) WriteLine(command.EnglishName);
        var mode = tokens[0].TrimStart('_').StartsWith('-') ? RunMode.Scripted : RunMode.Interactive;
        _scriptDepth++;
        try
        {
            command.Run(RhinoDoc.ActiveDoc, mode);
        }
        catch (Exception e)
        {
            WriteLine($"Command {command.EnglishName} failed: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            _scriptDepth--;
        }
        Panels.UpdatePages(RhinoDoc.ActiveDoc);
        // Script tokens no prompt took run as command lines, as in a macro.
        while (_scriptDepth == 0 && Macro.First is { } next)
        {
            Macro.RemoveFirst();
            Dispatch(next.Value);
        }
        return true;
    }

    public static void SendKeystrokes(string text, bool appendReturn)
    {
        var lines = (_partial + text).Replace("\r", "").Split('\n');
        _partial = appendReturn ? "" : lines[^1];
        foreach (var line in appendReturn ? lines : lines[..^1]) Application.Instance.QueueLine(line);
        if (_uiThread == 0) _uiThread = Environment.CurrentManagedThreadId;
        if (Environment.CurrentManagedThreadId == _uiThread) ProcessInput();
    }

    // Dispatches queued lines at top level (not while a line, a script or a modal dialog is running).
    public static void ProcessInput()
    {
        if (_dispatching || _scriptDepth > 0 || Application.Instance.ModalDialog != null) return;
        _dispatching = true;
        try
        {
            while (TakeLine(out var line)) Dispatch(line);
        }
        finally
        {
            _dispatching = false;
        }
    }

    private static void Dispatch(string line)
    {
        var text = line.Trim();
        if (EchoInput) WriteLine($"Command: {text}");
        try
        {
            if (text.Length > 0 && !Panels.Click(RhinoDoc.ActiveDoc, text)) RunScript(text, false);
        }
        catch (Exception e)
        {
            WriteLine($"{text} failed: {e.GetType().Name}: {e.Message}");
        }
        LineDone?.Invoke();
    }

    private static bool TakeLine(out string line)
    {
        if (Macro.First is { } first)
        {
            Macro.RemoveFirst();
            line = first.Value;
            return true;
        }
        return Application.Instance.TryTakeLine(out line!);
    }

    // Waits for the next line for a prompt, running the UI loop meanwhile; false at the end of input.
    internal static bool WaitLine(out string line)
    {
        var app = Application.Instance;
        while (true)
        {
            var ended = app.InputEnded;
            if (TakeLine(out line)) return true;
            if (ended) return false;
            app.RunIteration();
            Thread.Sleep(10);
        }
    }
}

public sealed class RhinoDoc
{
    private static readonly Dictionary<uint, RhinoDoc> Docs = [];
    private static RhinoDoc? _active;

    private RhinoDoc()
    {
        RuntimeSerialNumber = (uint)Docs.Count + 1;
        Docs[RuntimeSerialNumber] = this;
        Objects = new ObjectTable(this);
        _active = this;
    }

    public static RhinoDoc ActiveDoc => _active ?? new RhinoDoc();

    public uint RuntimeSerialNumber { get; }
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public ObjectTable Objects { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; } = new();

    public static event EventHandler<DocumentOpenEventArgs>? BeginOpenDocument;
    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
    public static event EventHandler<RhinoTransformObjectsEventArgs>? BeforeTransformObjects;
    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;

    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber) => Docs.GetValueOrDefault(serialNumber);

    // A new empty document (millimeters) that becomes the active one.
    public static RhinoDoc New() => new();

    public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
    {
        // This is always false here: each call reads the file into a new document that becomes the
        // active one, even if the same file is already open. RhinoCommon instead sets this flag
        // and gives back the document that is already open.
        wasAlreadyOpen = false;
        if (!File.Exists(filePath)) throw new FileNotFoundException($"Could not find file '{filePath}'", filePath);
        var doc = new RhinoDoc();
        doc.Read(filePath, false);
        return doc;
    }

    public bool Import(string filePath)
    {
        Read(filePath, true);
        // Import reports true whenever Read returns, and a failing read throws instead;
        // RhinoCommon's Import returns false when the import fails.
        return true;
    }

    public bool WriteFile(string path, FileWriteOptions options)
    {
        options.RhinoDoc = this;
        ModelFile.Write(this, path, options);
        // This is likewise true whenever ModelFile.Write returns; RhinoCommon's WriteFile returns
        // false when the write fails.
        return true;
    }

    private void Read(string path, bool merge)
    {
        var e = new DocumentOpenEventArgs(this, path, merge);
        BeginOpenDocument?.Invoke(this, e);
        ModelFile.Read(this, path, merge);
        EndOpenDocument?.Invoke(this, e);
    }

    internal void OnAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));

    internal void CopyObjects(IReadOnlyList<RhinoObject> objects)
    {
        BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(objects.Count, true));
        foreach (var o in objects) Objects.AddObject(o.Geometry.Duplicate(), o.Attributes.Duplicate(), Guid.Empty);
    }
}

public class DocumentOpenEventArgs(RhinoDoc document, string fileName, bool merge) : EventArgs
{
    public RhinoDoc Document { get; } = document;
    public string FileName { get; } = fileName;
    public bool Merge { get; } = merge;
}

public enum UnitSystem
{
    None, Angstroms, Nanometers, Microns, Millimeters, Centimeters, Decimeters, Meters, Dekameters, Hectometers,
    Kilometers, Megameters, Gigameters, Microinches, Mils, Inches, Feet, Yards, Miles, PrinterPoints, PrinterPicas,
    NauticalMiles, AstronomicalUnits, LightYears, Parsecs, CustomUnits, Unset,
}

public static class RhinoMath
{
    private static readonly Dictionary<UnitSystem, double> Meters = new()
    {
        [UnitSystem.Angstroms] = 1e-10, [UnitSystem.Nanometers] = 1e-9, [UnitSystem.Microns] = 1e-6,
        [UnitSystem.Millimeters] = 1e-3, [UnitSystem.Centimeters] = 1e-2, [UnitSystem.Decimeters] = 0.1,
        [UnitSystem.Meters] = 1, [UnitSystem.Dekameters] = 10, [UnitSystem.Hectometers] = 100,
        [UnitSystem.Kilometers] = 1e3, [UnitSystem.Megameters] = 1e6, [UnitSystem.Gigameters] = 1e9,
        [UnitSystem.Microinches] = 2.54e-8, [UnitSystem.Mils] = 2.54e-5, [UnitSystem.Inches] = 0.0254,
        [UnitSystem.Feet] = 0.3048, [UnitSystem.Yards] = 0.9144, [UnitSystem.Miles] = 1609.344,
        [UnitSystem.PrinterPoints] = 0.0254 / 72, [UnitSystem.PrinterPicas] = 0.0254 / 6, [UnitSystem.NauticalMiles] = 1852,
        [UnitSystem.AstronomicalUnits] = 1.495978707e11, [UnitSystem.LightYears] = 9.4607304725808e15,
        [UnitSystem.Parsecs] = 3.0856775814913673e16,
    };

    // Factor converting lengths in one unit to another; 1 when either has no length unit.
    public static double UnitScale(UnitSystem from, UnitSystem to) =>
        Meters.TryGetValue(from, out var f) && Meters.TryGetValue(to, out var t) ? f / t : 1;
}

// Per plug-in settings, saved as JSON on each change.
public class PersistentSettings
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    internal PersistentSettings(string name)
    {
        _path = Path.Combine(Folder, name);
        _values = File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))! : [];
    }

    private static string Folder => Environment.GetEnvironmentVariable("RHINO_SETTINGS_DIR") is { Length: > 0 } dir
        ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rhino");

    public bool GetBool(string key, bool defaultValue) => _values.TryGetValue(key, out var v) ? bool.Parse(v) : defaultValue;

    public void SetBool(string key, bool value) => SetString(key, value.ToString());

    public string GetString(string key, string defaultValue) => _values.GetValueOrDefault(key, defaultValue);

    public void SetString(string key, string value)
    {
        if (value == null) _values.Remove(key);
        else _values[key] = value;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(_path, JsonSerializer.Serialize(_values));
    }
}
