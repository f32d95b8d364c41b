// Stand-in for RhinoCommon's Rhino.Input: command-line prompts answered by typed lines.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Rhino.Input;

/// <summary>
/// Has four of RhinoCommon's many GetResult values, numbered differently, so only the names match
/// the library's.
/// </summary>
public enum GetResult { Cancel, Nothing, String, Object }

public static class RhinoGet
{
    public static Result GetString(string prompt, bool acceptNothing, ref string value)
    {
        var get = new GetString();
        get.SetCommandPrompt(prompt);
        get.AcceptNothing(acceptNothing);
        var rc = get.Get();
        if (rc == GetResult.String) value = get.StringResult();
        return ToResult(rc);
    }

    public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
    {
        var get = new GetObject { GeometryFilter = filter };
        get.SetCommandPrompt(prompt);
        get.AcceptNothing(acceptNothing);
        var rc = get.GetMultiple(1, 0);
        rhObjects = get.Objects();
        return ToResult(rc);
    }

    private static Result ToResult(GetResult rc) => rc switch
    {
        GetResult.String or GetResult.Object => Result.Success,
        GetResult.Nothing => Result.Nothing,
        _ => Result.Cancel,
    };
}
