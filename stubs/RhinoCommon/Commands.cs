// Stand-in for RhinoCommon's Rhino.Commands, with Rhino's own commands the plug-in's jobs need.
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;

namespace Rhino.Commands;

/// <summary>
/// Has only the first four of RhinoCommon's results, with the same values; the others, such as
/// UnknownCommand and ExitRhino, are absent.
/// </summary>
public enum Result { Success, Cancel, Nothing, Failure }

public enum RunMode { Interactive, Scripted }

/// <summary>
/// Only None and ScriptRunner; RhinoCommon's Style also has Hidden, Transparent, DoNotRepeat and
/// NotUndoable.
/// </summary>
[Flags]
public enum Style { None = 0, ScriptRunner = 2 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandStyleAttribute(Style styles) : Attribute
{
    public Style Styles { get; } = styles;
}

public abstract class Command
{
    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
}

internal sealed class HostCommand(string name, Func<RhinoDoc, Result> run) : Command
{
    public override string EnglishName => name;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) => run(doc);
}

internal static class BuiltInCommands
{
    internal static Command[] All =>
    [
        new HostCommand("Open", doc => WithPath("Name of the file to open", path =>
        {
            RhinoDoc.Open(path, out _);
            RhinoApp.WriteLine($"Successfully read file \"{path}\"");
        })),
        new HostCommand("Save", doc => WithPath("Name of the file to save", path =>
        {
            doc.WriteFile(path, new FileWriteOptions());
            RhinoApp.WriteLine($"Successfully saved file \"{path}\"");
        })),
        new HostCommand("Import", doc => WithPath("Name of the file to import", path =>
        {
            doc.Import(path);
            RhinoApp.WriteLine($"Successfully imported file \"{path}\"");
        })),
        new HostCommand("Copy", doc =>
        {
            var rc = RhinoGet.GetMultipleObjects("Select objects to copy", false, ObjectType.AnyObject, out var refs);
            if (rc == Result.Success) doc.CopyObjects([.. refs.Select(r => r.Object()!)]);
            return rc;
        }),
        new HostCommand("SelAll", doc => Select(doc, doc.Objects)),
        new HostCommand("SelNone", doc =>
        {
            doc.Objects.UnselectAll();
            return Result.Success;
        }),
        new HostCommand("SelName", doc =>
        {
            var names = "";
            var rc = RhinoGet.GetString("Object names to select", false, ref names);
            if (rc != Result.Success) return rc;
            var list = names.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var name in list.Where(n => !doc.Objects.FindByName(n).Any()))
                RhinoApp.WriteLine($"Unknown object name: {name}");
            return Select(doc, list.SelectMany(doc.Objects.FindByName));
        }),
    ];

    private static Result WithPath(string prompt, Action<string> action)
    {
        var path = "";
        var rc = RhinoGet.GetString(prompt, false, ref path);
        if (rc == Result.Success) action(path.Trim());
        return rc;
    }

    private static Result Select(RhinoDoc doc, IEnumerable<RhinoObject> objects)
    {
        var list = objects.Distinct().ToList();
        doc.Objects.SetSelected(list, true);
        RhinoApp.WriteLine($"{list.Count} object(s) added to selection.");
        return list.Count > 0 ? Result.Success : Result.Nothing;
    }
}
