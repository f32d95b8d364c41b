// Stand-in for RhinoCommon's Rhino.Input.Custom: the prompts, each waiting for the next typed line while the UI loop runs.
using Rhino.DocObjects;

namespace Rhino.Input.Custom;

public abstract class GetBaseClass
{
    private string _prompt = "";
    private protected bool Nothing;

    public void SetCommandPrompt(string prompt) => _prompt = prompt;

    public void AcceptNothing(bool enable) => Nothing = enable;

    // Prints the prompt and takes the next line; null at the end of input.
    private protected string? ReadLine()
    {
        Console.Out.Write($"{_prompt}: ");
        var got = RhinoApp.WaitLine(out var line);
        if (!got || RhinoApp.EchoInput) Console.Out.WriteLine(got ? line : "");
        return got ? line : null;
    }

    // An empty line gives Nothing when accepted, else cancels.
    private protected GetResult Empty => Nothing ? GetResult.Nothing : GetResult.Cancel;
}

public class GetString : GetBaseClass
{
    private string _result = "";

    public GetResult Get()
    {
        if (ReadLine() is not { } line) return GetResult.Cancel;
        _result = line;
        return line.Trim().Length == 0 ? Empty : GetResult.String;
    }

    public string StringResult() => _result;
}

// Takes the selected objects if any, else a line of object names (space separated).
public class GetObject : GetBaseClass
{
    private ObjRef[] _objects = [];

    public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;

    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
        var doc = RhinoDoc.ActiveDoc;
        var objects = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
        while (objects.Count == 0)
        {
            if (ReadLine() is not { } line) return GetResult.Cancel;
            var names = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0) return Empty;
            var unknown = names.Where(n => !doc.Objects.FindByName(n).Any(Accepts)).ToList();
            if (unknown.Count > 0) RhinoApp.WriteLine($"Unknown object name: {string.Join(" ", unknown)}");
            else objects = [.. names.SelectMany(doc.Objects.FindByName).Where(Accepts).Distinct()];
        }
        _objects = [.. objects.Select(o => new ObjRef(doc, o.Id))];
        return GetResult.Object;
    }

    public ObjRef[] Objects() => _objects;

    private bool Accepts(RhinoObject o) => (GeometryFilter & o.ObjectType) != 0;
}
