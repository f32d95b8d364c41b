// Stand-in for RhinoCommon's Rhino.Geometry: polygon meshes and transforms. Rhino's meshing kernel is not rebuilt:
// a Brep face, a Surface or a SubD carries its own polygon mesh, and meshing returns copies of it.
using System.Numerics;

namespace Rhino.Geometry;

public record struct Point3f(float X, float Y, float Z);

public record struct Point2f(float X, float Y);

public record struct Vector3f(float X, float Y, float Z)
{
    public bool Unitize()
    {
        var length = MathF.Sqrt(X * X + Y * Y + Z * Z);
        if (length == 0) return false;
        X /= length;
        Y /= length;
        Z /= length;
        return true;
    }
}

public readonly record struct MeshFace(int A, int B, int C, int D)
{
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }

    public bool IsTriangle => C == D;
    public bool IsQuad => C != D;
}

public abstract class GeometryBase : IDisposable
{
    public abstract GeometryBase Duplicate();

    /// <summary>
    /// Dispose does nothing in this stub; in RhinoCommon it frees the unmanaged geometry the object
    /// wraps.
    /// </summary>
    public void Dispose() { }
}

public class MeshVertexList : List<Point3f>
{
    public int Add(double x, double y, double z)
    {
        Add(new Point3f((float)x, (float)y, (float)z));
        return Count - 1;
    }
}

public class MeshFaceList : List<MeshFace>
{
    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);

    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
    {
        Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        return Count - 1;
    }
}

public class MeshVertexNormalList(Mesh mesh) : List<Vector3f>
{
    // Vertex normals: the area-weighted normals of the faces around each vertex, unitized.
    public bool ComputeNormals()
    {
        var sums = new Vector3[mesh.Vertices.Count];
        foreach (var f in mesh.Faces)
        {
            // Twice the face area along its normal: cross product of the edges (triangle) or of the diagonals (quad).
            var n = f.IsQuad ? Vector3.Cross(V(f.C) - V(f.A), V(f.D) - V(f.B)) : Vector3.Cross(V(f.B) - V(f.A), V(f.C) - V(f.A));
            sums[f.A] += n;
            sums[f.B] += n;
            sums[f.C] += n;
            if (f.IsQuad) sums[f.D] += n;
        }
        Clear();
        foreach (var s in sums)
        {
            var n = new Vector3f(s.X, s.Y, s.Z);
            n.Unitize();
            Add(n);
        }
        return true;
    }

    private Vector3 V(int i) => new(mesh.Vertices[i].X, mesh.Vertices[i].Y, mesh.Vertices[i].Z);
}

public class Mesh : GeometryBase
{
    public Mesh() => Normals = new MeshVertexNormalList(this);

    public MeshVertexList Vertices { get; } = new();
    public MeshFaceList Faces { get; } = new();
    public MeshVertexNormalList Normals { get; }
    public List<Point2f> TextureCoordinates { get; } = [];

    public bool IsValid => Faces.Count > 0 && (Normals.Count == 0 || Normals.Count == Vertices.Count) &&
        Faces.All(f => Math.Min(Math.Min(f.A, f.B), Math.Min(f.C, f.D)) >= 0 &&
            Math.Max(Math.Max(f.A, f.B), Math.Max(f.C, f.D)) < Vertices.Count);

    // Normals and texture coordinates are kept only when both meshes have one per vertex.
    public void Append(Mesh other)
    {
        var normals = Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count;
        var uvs = TextureCoordinates.Count == Vertices.Count && other.TextureCoordinates.Count == other.Vertices.Count;
        var offset = Vertices.Count;
        Vertices.AddRange(other.Vertices);
        Faces.AddRange(other.Faces.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
        if (normals) Normals.AddRange(other.Normals);
        else Normals.Clear();
        if (uvs) TextureCoordinates.AddRange(other.TextureCoordinates);
        else TextureCoordinates.Clear();
    }

    public bool Transform(Transform xform)
    {
        for (var i = 0; i < Vertices.Count; i++) Vertices[i] = xform.Apply(Vertices[i]);
        for (var i = 0; i < Normals.Count; i++) Normals[i] = xform.ApplyToNormal(Normals[i]);
        return true;
    }

    public Mesh DuplicateMesh()
    {
        var copy = new Mesh();
        copy.Append(this);
        return copy;
    }

    public override GeometryBase Duplicate() => DuplicateMesh();

    /// <summary>
    /// The meshing parameters are ignored here: each face's stored mesh is copied as it is.
    /// RhinoCommon instead tessellates the faces anew with the density and tolerances those
    /// parameters set. So mesh resolution here is the same for Default and FastRenderMesh.
    /// </summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
        [.. brep.Faces.Select(f => f.DuplicateMesh())];

    /// <summary>
    /// The surface's stored mesh is likewise copied and the parameters ignored, where RhinoCommon
    /// would mesh the surface itself.
    /// </summary>
    public static Mesh CreateFromSurface(Surface surface, MeshingParameters parameters) => surface.Mesh.DuplicateMesh();

    /// <summary>
    /// displayDensity is ignored and the stored control net is copied unrefined. RhinoCommon
    /// subdivides more finely as the density rises, so face counts here stay those of the control
    /// net.
    /// </summary>
    public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd.Mesh.DuplicateMesh();
}

// A Brep whose faces are given as one mesh each.
public class Brep(params IEnumerable<Mesh> faces) : GeometryBase
{
    public List<Mesh> Faces { get; } = [.. faces];

    public override GeometryBase Duplicate() => new Brep(Faces.Select(f => f.DuplicateMesh()));
}

public class Surface(Mesh mesh) : GeometryBase
{
    internal Mesh Mesh { get; } = mesh;

    public Brep ToBrep() => new(Mesh.DuplicateMesh());

    public override GeometryBase Duplicate() => new Surface(Mesh.DuplicateMesh());
}

public class SubD(Mesh controlNet) : GeometryBase
{
    internal Mesh Mesh { get; } = controlNet;

    public IReadOnlyList<MeshFace> Faces => Mesh.Faces;

    public override GeometryBase Duplicate() => new SubD(Mesh.DuplicateMesh());
}

public class InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) : GeometryBase
{
    public Guid ParentIdefId { get; } = instanceDefinitionId;
    public Transform Xform { get; } = transform;

    public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);
}

public class MeshingParameters
{
    private MeshingParameters() { }

    public static MeshingParameters Default { get; } = new();
    public static MeshingParameters FastRenderMesh { get; } = new();
}

// 4×4 matrix, row major, applied to column vectors.
public readonly struct Transform
{
    internal readonly double[] M;

    internal Transform(double[] m) => M = m;

    public double this[int row, int column] => M[row * 4 + column];

    public static Transform Identity => Scale(1);

    public static Transform Scale(double factor) => new([factor, 0, 0, 0, 0, factor, 0, 0, 0, 0, factor, 0, 0, 0, 0, 1]);

    public static Transform Translation(double dx, double dy, double dz) => new([1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1]);

    internal Point3f Apply(Point3f p)
    {
        var m = M;
        double Row(int r) => m[r * 4] * p.X + m[r * 4 + 1] * p.Y + m[r * 4 + 2] * p.Z + m[r * 4 + 3];
        var w = Row(3);
        return new((float)(Row(0) / w), (float)(Row(1) / w), (float)(Row(2) / w));
    }

    // Normals go through the inverse transpose of the linear part (its cofactor matrix), then are unitized.
    internal Vector3f ApplyToNormal(Vector3f n)
    {
        var m = M;
        Vector3 Col(int c) => new((float)m[c], (float)m[4 + c], (float)m[8 + c]);
        Vector3 c0 = Col(0), c1 = Col(1), c2 = Col(2);
        var r = n.X * Vector3.Cross(c1, c2) + n.Y * Vector3.Cross(c2, c0) + n.Z * Vector3.Cross(c0, c1);
        var sign = Vector3.Dot(c0, Vector3.Cross(c1, c2)) < 0 ? -1 : 1;
        var result = new Vector3f(sign * r.X, sign * r.Y, sign * r.Z);
        result.Unitize();
        return result;
    }
}
