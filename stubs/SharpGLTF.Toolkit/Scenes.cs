// Stand-in for SharpGLTF.Toolkit's SceneBuilder: rigid mesh instances as named scene nodes with extras.
using System.Text.Json.Nodes;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;

namespace SharpGLTF.Scenes;

public class SceneBuilder
{
    private readonly List<InstanceBuilder> _instances = [];

    public InstanceBuilder AddRigidMesh<TvG, TvM, TvS>(MeshBuilder<TvG, TvM, TvS> mesh, AffineTransform transform)
        where TvG : struct, IVertexAttributes
        where TvM : struct, IVertexAttributes
        where TvS : struct, IVertexAttributes
    {
        var instance = new InstanceBuilder(new InstanceContent(mesh.ToGltf2, transform));
        _instances.Add(instance);
        return instance;
    }

    public ModelRoot ToGltf2()
    {
        var model = ModelRoot.CreateModel();
        var scene = model.UseScene("Default");
        var materials = new Dictionary<MaterialBuilder, Material>();
        Material UseMaterial(MaterialBuilder m) => materials.TryGetValue(m, out var x) ? x : materials[m] = m.ToGltf2(model);
        foreach (var c in _instances.Select(i => i.Content))
        {
            var node = scene.CreateNode(c.Name);
            node.LocalTransform = c.Transform;
            node.Mesh = c.BuildMesh(model, UseMaterial);
            node.Extras = c.Extras;
        }
        return model;
    }
}

public class InstanceBuilder
{
    internal InstanceBuilder(InstanceContent content) => Content = content;

    public InstanceContent Content { get; }
}

public class InstanceContent
{
    internal InstanceContent(Func<ModelRoot, Func<MaterialBuilder, Material>, Mesh> buildMesh, AffineTransform transform)
    {
        BuildMesh = buildMesh;
        Transform = transform;
    }

    internal Func<ModelRoot, Func<MaterialBuilder, Material>, Mesh> BuildMesh { get; }
    internal AffineTransform Transform { get; }
    public string? Name { get; set; }
    public JsonNode? Extras { get; set; }
}
