// Stand-in for SharpGLTF.Toolkit's vertex types: each names its glTF attributes and values.
using System.Numerics;

namespace SharpGLTF.Geometry.VertexTypes;

public interface IVertexAttributes
{
    IEnumerable<(string Key, Vector4 Value, int Dims)> Attributes { get; }
}

public readonly record struct VertexPositionNormal(Vector3 Position, Vector3 Normal) : IVertexAttributes
{
    public IEnumerable<(string Key, Vector4 Value, int Dims)> Attributes =>
        [("POSITION", new(Position, 0), 3), ("NORMAL", new(Normal, 0), 3)];
}

public readonly record struct VertexColor1Texture1(Vector4 Color, Vector2 TexCoord) : IVertexAttributes
{
    public IEnumerable<(string Key, Vector4 Value, int Dims)> Attributes =>
        [("COLOR_0", Color, 4), ("TEXCOORD_0", new(TexCoord, 0, 0), 2)];
}

public readonly record struct VertexEmpty : IVertexAttributes
{
    public IEnumerable<(string Key, Vector4 Value, int Dims)> Attributes => [];
}
