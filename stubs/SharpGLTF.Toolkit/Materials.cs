// Stand-in for SharpGLTF.Toolkit's MaterialBuilder: a named material, optionally double-sided.
using SharpGLTF.Schema2;

namespace SharpGLTF.Materials;

public class MaterialBuilder(string name)
{
    public string Name { get; } = name;
    public bool DoubleSided { get; private set; }

    public MaterialBuilder WithDoubleSide(bool enabled)
    {
        DoubleSided = enabled;
        return this;
    }

    internal Material ToGltf2(ModelRoot model)
    {
        var m = model.CreateMaterial(Name);
        m.DoubleSided = DoubleSided;
        return m;
    }
}
