// Stand-in for RhinoCommon's Rhino.DocObjects: document objects, their attributes, the object and block tables.
using System.Collections;
using System.Drawing;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
    None = 0, Surface = 0x8, Brep = 0x10, Mesh = 0x20, InstanceReference = 0x1000, SubD = 0x40000, AnyObject = uint.MaxValue,
}

public class ObjectAttributes
{
    public string Name { get; set; } = "";
    public Color ObjectColor { get; set; } = Color.Black;
    public UserDataList UserData { get; } = new();

    /// <summary>
    /// Always gives ObjectColor, unlike Rhino, which picks the colour from the layer, material,
    /// parent or object according to the attributes' colour source.
    /// </summary>
    public Color DrawColor(RhinoDoc document) => ObjectColor;

    public ObjectAttributes Duplicate()
    {
        var copy = new ObjectAttributes { Name = Name, ObjectColor = ObjectColor };
        foreach (var data in UserData) copy.UserData.Add(data.Duplicate());
        return copy;
    }
}

public class RhinoObject
{
    internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Id = id;
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }
    internal bool Selected { get; set; }

    public ObjectType ObjectType => Geometry switch
    {
        Mesh => ObjectType.Mesh,
        Brep => ObjectType.Brep,
        Surface => ObjectType.Surface,
        SubD => ObjectType.SubD,
        InstanceReferenceGeometry => ObjectType.InstanceReference,
        _ => ObjectType.None,
    };
}

public class ObjRef(RhinoDoc doc, Guid id)
{
    public RhinoObject? Object() => doc.Objects.FindId(id);
}

public class ObjectTable(RhinoDoc doc) : IEnumerable<RhinoObject>
{
    private readonly List<RhinoObject> _objects = [];

    // Adds copies of the geometry and attributes, as Rhino does.
    public Guid Add(GeometryBase geometry, ObjectAttributes? attributes = null) =>
        AddObject(geometry.Duplicate(), attributes?.Duplicate() ?? new(), Guid.Empty).Id;

    public Guid AddMesh(Mesh mesh, ObjectAttributes? attributes = null) => Add(mesh, attributes);

    public Guid AddBrep(Brep brep, ObjectAttributes? attributes = null) => Add(brep, attributes);

    internal RhinoObject AddObject(GeometryBase geometry, ObjectAttributes attributes, Guid id)
    {
        if (id == Guid.Empty || FindId(id) != null) id = Guid.NewGuid();
        var o = new RhinoObject(id, geometry, attributes);
        _objects.Add(o);
        doc.OnAdd(o);
        return o;
    }

    public RhinoObject? FindId(Guid id) => _objects.Find(o => o.Id == id);

    internal IEnumerable<RhinoObject> FindByName(string name) =>
        _objects.Where(o => string.Equals(o.Attributes.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool Select(Guid objectId, bool select = true)
    {
        if (FindId(objectId) is not { } o) return false;
        SetSelected([o], select);
        return true;
    }

    public int UnselectAll()
    {
        var selected = GetSelectedObjects(false, false).ToList();
        SetSelected(selected, false);
        return selected.Count;
    }

    /// <summary>
    /// Both flags are ignored here, while in Rhino they decide whether lights and grips are
    /// included. The result is a list in table order.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();

    // Changes the selection and updates the object-properties pages once.
    internal void SetSelected(IEnumerable<RhinoObject> objects, bool select)
    {
        foreach (var o in objects) o.Selected = select;
        Panels.UpdatePages(doc);
    }

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class InstanceDefinition
{
    private readonly RhinoObject[] _objects;

    internal InstanceDefinition(Guid id, string name, RhinoObject[] objects)
    {
        Id = id;
        Name = name;
        _objects = objects;
    }

    public Guid Id { get; }
    public string Name { get; }

    public RhinoObject[] GetObjects() => _objects;
}

public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
{
    private readonly List<InstanceDefinition> _definitions = [];

    // A block of copies of the geometry; place it with an InstanceReferenceGeometry of its Id.
    public InstanceDefinition Add(string name, IEnumerable<GeometryBase> geometry) =>
        AddDefinition(Guid.NewGuid(), name, geometry.Select(g => new RhinoObject(Guid.NewGuid(), g.Duplicate(), new())));

    internal InstanceDefinition AddDefinition(Guid id, string name, IEnumerable<RhinoObject> objects)
    {
        var definition = new InstanceDefinition(id, name, [.. objects]);
        _definitions.Add(definition);
        return definition;
    }

    public InstanceDefinition? FindId(Guid id) => _definitions.Find(d => d.Id == id);

    public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class RhinoObjectEventArgs(RhinoObject theObject) : EventArgs
{
    public RhinoObject TheObject { get; } = theObject;
}

public class RhinoTransformObjectsEventArgs(int objectCount, bool objectsWillBeCopied) : EventArgs
{
    public int ObjectCount { get; } = objectCount;
    public bool ObjectsWillBeCopied { get; } = objectsWillBeCopied;
}
