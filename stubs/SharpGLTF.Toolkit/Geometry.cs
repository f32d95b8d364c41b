// Stand-in for SharpGLTF.Toolkit's mesh builders: triangle lists with shared equal vertices, written to Core's Schema2 mesh.
using System.Runtime.InteropServices;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace SharpGLTF.Geometry;

public readonly record struct VertexBuilder<TvG, TvM, TvS>(TvG Geometry, TvM Material, TvS Skinning = default)
    where TvG : struct, IVertexAttributes
    where TvM : struct, IVertexAttributes
    where TvS : struct, IVertexAttributes;

public class MeshBuilder<TvG, TvM, TvS>(string name)
    where TvG : struct, IVertexAttributes
    where TvM : struct, IVertexAttributes
    where TvS : struct, IVertexAttributes
{
    private readonly Dictionary<MaterialBuilder, PrimitiveBuilder<MaterialBuilder, TvG, TvM, TvS>> _primitives = [];

    public string Name { get; } = name;

    public PrimitiveBuilder<MaterialBuilder, TvG, TvM, TvS> UsePrimitive(MaterialBuilder material)
    {
        if (!_primitives.TryGetValue(material, out var p))
            _primitives[material] = p = new(material);
        return p;
    }

    internal Mesh ToGltf2(ModelRoot model, Func<MaterialBuilder, Material> useMaterial)
    {
        var mesh = model.CreateMesh(Name);
        foreach (var p in _primitives.Values.Where(p => p.Vertices.Count > 0))
            p.ToGltf2(mesh.CreatePrimitive(), useMaterial);
        return mesh;
    }
}

public class PrimitiveBuilder<TMaterial, TvG, TvM, TvS>
    where TMaterial : MaterialBuilder
    where TvG : struct, IVertexAttributes
    where TvM : struct, IVertexAttributes
    where TvS : struct, IVertexAttributes
{
    private readonly Dictionary<VertexBuilder<TvG, TvM, TvS>, uint> _lookup = [];
    private readonly List<uint> _indices = [];

    internal PrimitiveBuilder(TMaterial material) => Material = material;

    public TMaterial Material { get; }
    internal List<VertexBuilder<TvG, TvM, TvS>> Vertices { get; } = [];

    public void AddTriangle(VertexBuilder<TvG, TvM, TvS> a, VertexBuilder<TvG, TvM, TvS> b, VertexBuilder<TvG, TvM, TvS> c)
    {
        _indices.Add(Use(a));
        _indices.Add(Use(b));
        _indices.Add(Use(c));
    }

    private uint Use(VertexBuilder<TvG, TvM, TvS> v)
    {
        if (!_lookup.TryGetValue(v, out var i))
        {
            _lookup[v] = i = (uint)Vertices.Count;
            Vertices.Add(v);
        }
        return i;
    }

    internal void ToGltf2(MeshPrimitive prim, Func<MaterialBuilder, Material> useMaterial)
    {
        var model = prim.LogicalParent.LogicalParent;
        prim.Material = useMaterial(Material);
        var columns = new Dictionary<string, (int Dims, List<float> Data)>();
        foreach (var v in Vertices)
        {
            foreach (var (key, value, dims) in v.Geometry.Attributes.Concat(v.Material.Attributes).Concat(v.Skinning.Attributes))
            {
                if (!columns.TryGetValue(key, out var column))
                    columns[key] = column = (dims, []);
                for (int d = 0; d < dims; d++)
                    column.Data.Add(value[d]);
            }
        }
        foreach (var (key, (dims, data)) in columns)
        {
            var view = model.UseBufferView(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(data)).ToArray(), 0, null, dims * 4, BufferMode.ARRAY_BUFFER);
            var acc = model.CreateAccessor(key);
            acc.SetVertexData(view, 0, Vertices.Count, new AttributeFormat((DimensionType)(dims - 1), EncodingType.FLOAT));
            prim.SetVertexAccessor(key, acc);
        }
        var indexView = model.UseBufferView(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(_indices)).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
        var indices = model.CreateAccessor("indices");
        indices.SetIndexData(indexView, 0, _indices.Count, IndexEncodingType.UNSIGNED_INT);
        prim.SetIndexAccessor(indices);
    }
}
