// Stand-in for RhinoCommon's Rhino.FileIO: binary archives, file options, and the model file (a JSON stand-in for .3dm).
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Rhino.FileIO;

public class FileWriteOptions
{
    public RhinoDoc RhinoDoc { get; internal set; } = null!;
}

public class FileReadOptions
{
    public bool OpenMode { get; internal init; }
}

public class BinaryArchiveWriter(Stream stream)
{
    private readonly BinaryWriter _w = new(stream, Encoding.UTF8, true);

    /// <summary>
    /// Writes the two numbers as plain 32-bit ints and always returns true, where Rhino's writer
    /// reports whether the write succeeded.
    /// </summary>
    public bool Write3dmChunkVersion(int major, int minor)
    {
        _w.Write(major);
        _w.Write(minor);
        return true;
    }

    /// <summary>
    /// Stores only string, int, string-array and nested-dictionary entries, each after its key and
    /// a type byte (1 to 4), in a layout of this stub's own. Rhino's archive supports many more
    /// value types. BinaryArchiveReader.ReadDictionary reads the same layout back, taking any tag
    /// other than 1 to 3 as a nested dictionary.
    /// </summary>
    public void WriteDictionary(ArchivableDictionary dictionary)
    {
        _w.Write(dictionary.Version);
        _w.Write(dictionary.Name);
        _w.Write(dictionary.Entries.Count);
        foreach (var (key, value) in dictionary.Entries)
        {
            _w.Write(key);
            switch (value)
            {
                case string s:
                    _w.Write((byte)1);
                    _w.Write(s);
                    break;
                case int i:
                    _w.Write((byte)2);
                    _w.Write(i);
                    break;
                case string[] list:
                    _w.Write((byte)3);
                    _w.Write(list.Length);
                    foreach (var s in list) _w.Write(s);
                    break;
                case ArchivableDictionary d:
                    _w.Write((byte)4);
                    WriteDictionary(d);
                    break;
            }
        }
    }
}

public class BinaryArchiveReader(Stream stream)
{
    private readonly BinaryReader _r = new(stream, Encoding.UTF8, true);

    public void Read3dmChunkVersion(out int major, out int minor)
    {
        major = _r.ReadInt32();
        minor = _r.ReadInt32();
    }

    public ArchivableDictionary ReadDictionary()
    {
        var dictionary = new ArchivableDictionary(_r.ReadInt32(), _r.ReadString());
        for (var count = _r.ReadInt32(); count > 0; count--)
        {
            var key = _r.ReadString();
            dictionary.Entries[key] = _r.ReadByte() switch
            {
                1 => _r.ReadString(),
                2 => _r.ReadInt32(),
                3 => Enumerable.Range(0, _r.ReadInt32()).Select(_ => _r.ReadString()).ToArray(),
                _ => ReadDictionary(),
            };
        }
        return dictionary;
    }
}

// The model file: units, block definitions, objects (name, colour, geometry, user data by type Guid)
// and each plug-in's document data by plug-in id; archives are stored as base64.
internal static class ModelFile
{
    internal static void Read(RhinoDoc doc, string path, bool merge)
    {
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        if (!merge) doc.ModelUnitSystem = Enum.Parse<UnitSystem>((string)root["units"]!);
        foreach (var block in root["blocks"]?.AsArray() ?? [])
        {
            var id = Guid.Parse((string)block!["id"]!);
            if (doc.InstanceDefinitions.FindId(id) != null) continue;
            var objects = block["objects"]!.AsArray().Select(o => new RhinoObject(Guid.NewGuid(), ReadGeometry(o!), ReadAttributes(o!)));
            doc.InstanceDefinitions.AddDefinition(id, (string)block["name"]!, objects);
        }
        foreach (var o in root["objects"]?.AsArray() ?? [])
            doc.Objects.AddObject(ReadGeometry(o!), ReadAttributes(o!), o!["id"] is { } id ? Guid.Parse((string)id!) : Guid.Empty);
        var options = new FileReadOptions { OpenMode = !merge };
        foreach (var p in RhinoApp.PlugIns)
        {
            if (root["plugins"]?[p.Id.ToString()] is { } data) p.CallReadDocument(doc, Reader(data), options);
        }
    }

    internal static void Write(RhinoDoc doc, string path, FileWriteOptions options)
    {
        var plugins = new JsonObject();
        foreach (var p in RhinoApp.PlugIns.Where(p => p.CallShouldWriteDocument(options)))
        {
            plugins[p.Id.ToString()] = Archive(w =>
            {
                p.CallWriteDocument(doc, w, options);
                return true;
            });
        }
        var root = new JsonObject
        {
            ["units"] = doc.ModelUnitSystem.ToString(),
            ["blocks"] = new JsonArray([.. doc.InstanceDefinitions.Select(d => new JsonObject
            {
                ["id"] = d.Id.ToString(),
                ["name"] = d.Name,
                ["objects"] = new JsonArray([.. d.GetObjects().Select(WriteObject)]),
            })]),
            ["objects"] = new JsonArray([.. doc.Objects.Select(WriteObject)]),
            ["plugins"] = plugins,
        };
        File.WriteAllText(path, root.ToJsonString());
    }

    private static BinaryArchiveReader Reader(JsonNode base64) => new(new MemoryStream(Convert.FromBase64String((string)base64!)));

    private static string? Archive(Func<BinaryArchiveWriter, bool> write)
    {
        var stream = new MemoryStream();
        return write(new BinaryArchiveWriter(stream)) ? Convert.ToBase64String(stream.ToArray()) : null;
    }

    private static ObjectAttributes ReadAttributes(JsonNode o)
    {
        var attributes = new ObjectAttributes { Name = (string?)o["name"] ?? "" };
        if (o["color"] is { } color) attributes.ObjectColor = Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(((string)color!)[1..], 16)));
        foreach (var (type, data) in o["userdata"]?.AsObject() ?? [])
        {
            if (UserData.Create(Guid.Parse(type)) is { } userData && userData.CallRead(Reader(data!))) attributes.UserData.Add(userData);
        }
        return attributes;
    }

    private static GeometryBase ReadGeometry(JsonNode o) =>
        o["mesh"] is { } mesh ? ReadMesh(mesh)
        : o["brep"] is { } brep ? new Brep(brep.AsArray().Select(f => ReadMesh(f!)))
        : o["surface"] is { } surface ? new Surface(ReadMesh(surface))
        : o["subd"] is { } subd ? new SubD(ReadMesh(subd))
        : o["instance"] is { } i ? new InstanceReferenceGeometry(Guid.Parse((string)i["block"]!), new Transform(Numbers(i["xform"]).ToArray()))
        : throw new InvalidDataException($"Object {o["name"]} has no geometry");

    private static Mesh ReadMesh(JsonNode m)
    {
        var mesh = new Mesh();
        var v = Numbers(m["v"]).ToArray();
        for (var i = 0; i + 2 < v.Length; i += 3) mesh.Vertices.Add(v[i], v[i + 1], v[i + 2]);
        foreach (var f in m["f"]!.AsArray())
        {
            var ix = Numbers(f).Select(x => (int)x).ToArray();
            mesh.Faces.AddFace(ix[0], ix[1], ix[2], ix[^1]);
        }
        var n = Numbers(m["n"]).ToArray();
        for (var i = 0; i + 2 < n.Length; i += 3) mesh.Normals.Add(new((float)n[i], (float)n[i + 1], (float)n[i + 2]));
        var t = Numbers(m["t"]).ToArray();
        for (var i = 0; i + 1 < t.Length; i += 2) mesh.TextureCoordinates.Add(new((float)t[i], (float)t[i + 1]));
        return mesh;
    }

    private static IEnumerable<double> Numbers(JsonNode? array) => array?.AsArray().Select(x => (double)x!) ?? [];

    private static JsonObject WriteObject(RhinoObject o)
    {
        var c = o.Attributes.ObjectColor;
        var json = new JsonObject { ["id"] = o.Id.ToString(), ["name"] = o.Attributes.Name, ["color"] = $"#{c.R:X2}{c.G:X2}{c.B:X2}" };
        switch (o.Geometry)
        {
            case Mesh m:
                json["mesh"] = WriteMesh(m);
                break;
            case Brep b:
                json["brep"] = new JsonArray([.. b.Faces.Select(WriteMesh)]);
                break;
            case Surface s:
                json["surface"] = WriteMesh(s.Mesh);
                break;
            case SubD d:
                json["subd"] = WriteMesh(d.Mesh);
                break;
            case InstanceReferenceGeometry i:
                json["instance"] = new JsonObject { ["block"] = i.ParentIdefId.ToString(), ["xform"] = JsonSerializer.SerializeToNode(i.Xform.M) };
                break;
        }
        var userData = new JsonObject();
        foreach (var d in o.Attributes.UserData.Where(d => d.ShouldWrite))
        {
            if (Archive(d.CallWrite) is { } data) userData[d.GetType().GUID.ToString()] = data;
        }
        if (userData.Count > 0) json["userdata"] = userData;
        return json;
    }

    private static JsonObject WriteMesh(Mesh m)
    {
        var json = new JsonObject
        {
            ["v"] = JsonSerializer.SerializeToNode(m.Vertices.SelectMany(p => new[] { p.X, p.Y, p.Z })),
            ["f"] = JsonSerializer.SerializeToNode(m.Faces.Select(f => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : [f.A, f.B, f.C])),
        };
        if (m.Normals.Count > 0) json["n"] = JsonSerializer.SerializeToNode(m.Normals.SelectMany(n => new[] { n.X, n.Y, n.Z }));
        if (m.TextureCoordinates.Count > 0) json["t"] = JsonSerializer.SerializeToNode(m.TextureCoordinates.SelectMany(t => new[] { t.X, t.Y }));
        return json;
    }
}
