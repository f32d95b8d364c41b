// Stand-in for RhinoCommon's Rhino.Collections.ArchivableDictionary: strings, ints, string lists and nested dictionaries.
using System.Diagnostics.CodeAnalysis;

namespace Rhino.Collections;

/// <summary>
/// Holds only strings, ints, string lists and nested dictionaries; RhinoCommon's
/// ArchivableDictionary also takes bools, doubles, Guids, geometry and other types.
/// </summary>
public class ArchivableDictionary(int version, string name)
{
    public ArchivableDictionary() : this(1, "") { }

    internal Dictionary<string, object> Entries { get; } = [];
    public int Version { get; } = version;
    public string Name { get; } = name;
    public IEnumerable<string> Keys => Entries.Keys;

    public bool Set(string key, string val) => Put(key, val);

    public bool Set(string key, int val) => Put(key, val);

    public bool Set(string key, IEnumerable<string> val) => Put(key, val.ToArray());

    public bool Set(string key, ArchivableDictionary val) => Put(key, val);

    public string GetString(string key, string defaultValue) => Entries.GetValueOrDefault(key) is string s ? s : defaultValue;

    public int GetInteger(string key, int defaultValue) => Entries.GetValueOrDefault(key) is int i ? i : defaultValue;

    public bool TryGetDictionary(string key, [MaybeNullWhen(false)] out ArchivableDictionary value)
    {
        value = Entries.GetValueOrDefault(key) as ArchivableDictionary;
        return value != null;
    }

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out object value) => Entries.TryGetValue(key, out value);

    private bool Put(string key, object val)
    {
        Entries[key] = val;
        return true;
    }
}
