/*
 * Flattens Rhino objects into one glTF mesh builder with a single double-sided primitive.
 * BuildDisplayMesh picks meshing parameters once for the whole set and converts each object to a
 * world-space mesh. It then splits every face into triangles and gives each vertex its object's
 * display color, a texture coordinate and a Z-up to Y-up axis swap, scaled by the constructor's
 * factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using GeoMesh = Rhino.Geometry.Mesh;

namespace ZenriLio.Core.Mesh;

/// <summary>
/// Builds an in-memory glTF mesh using Fenmetix-compatible orientation.
/// One mesh, one primitive.
/// </summary>
public class GlbMeshBuilder
{
  private static readonly Color DefaultColor = Color.FromArgb(237, 237, 237);
  private readonly float _scaleFactor;
  private readonly RhinoDoc _doc;

  // Double-sided base material
  private readonly MaterialBuilder _material;

  public GlbMeshBuilder(RhinoDoc doc, float scaleFactor)
  {
    _doc = doc;
    _scaleFactor = scaleFactor;
    _material = new MaterialBuilder("default")
      .WithDoubleSide(true);
    // don't set BaseColor here; color is set per vertex
  }

  /// <summary>
  /// Never reset, so a second BuildDisplayMesh call on the same instance adds to the earlier total.
  /// </summary>
  public int AddedMeshCount { get; private set; }

  /// <summary>
  /// Add Rhino objects to a glTF mesh
  /// </summary>
  public MeshBuilder<VertexPositionNormal, VertexColor1Texture1, VertexEmpty>
    BuildDisplayMesh(
      IReadOnlyCollection<RhinoObject> objects,
      IProgress<int>? progress = null)
  {
    var mb = new MeshBuilder<VertexPositionNormal, VertexColor1Texture1, VertexEmpty>("Display");
    var prim = mb.UsePrimitive(_material); // 3 verts/triangle
    var meshingParameters = MeshConverter.PickMeshingParameters(_doc, objects);

    int done = 0;
    foreach (var obj in objects)
    {
      // Skipped objects are counted too, so the last report equals objects.Count.
      progress?.Report(++done);
      if (obj?.Geometry == null) continue;

      var vertColor = ColorToVector4(GetObjectColor(obj));

      // ConvertGeometryToMesh returns the mesh transformed into world coords
      var m = MeshConverter.ConvertGeometryToMesh(_doc, obj.Geometry, meshingParameters);
      // Invalid or empty conversions are disposed and skipped without counting toward
      // AddedMeshCount.
      if (m == null || !m.IsValid)
      {
        m?.Dispose();
        continue;
      }

      // AddTriWithUv reads a normal for every vertex index, so normals are computed when the mesh
      // has none.
      if (m.Normals.Count == 0)
        m.Normals.ComputeNormals();

      AddMeshWithUVs(prim, m, vertColor);
      AddedMeshCount++;

      // The converted mesh is owned here and is disposed once its vertices are copied into the
      // primitive.
      m.Dispose();
    }

    return mb;
  }

  private Color GetObjectColor(RhinoObject? obj)
  {
    if (obj == null) return DefaultColor;
    return obj.Attributes.DrawColor(_doc);
  }

  /// <summary>
  /// For example, a channel of 237 becomes about 0.929 and an alpha of 255 becomes 1.
  /// </summary>
  private static Vector4 ColorToVector4(Color c)
    => new(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);

  private void AddMeshWithUVs(
    PrimitiveBuilder<MaterialBuilder, VertexPositionNormal, VertexColor1Texture1, VertexEmpty> prim,
    GeoMesh m,
    Vector4 color)
  {
    foreach (var face in m.Faces)
    {
      AddTriWithUv(prim, m, face.A, face.B, face.C, color);
      // Quad A,B,C,D is split along the A–C diagonal into A,B,C and A,C,D, keeping the winding.
      if (face.IsQuad)
        AddTriWithUv(prim, m, face.A, face.C, face.D, color);
    }
  }

  private void AddTriWithUv(
    PrimitiveBuilder<MaterialBuilder, VertexPositionNormal, VertexColor1Texture1, VertexEmpty> prim,
    GeoMesh m, int i0, int i1, int i2,
    Vector4 color)
  {
    var v0 = new VertexBuilder<VertexPositionNormal, VertexColor1Texture1, VertexEmpty>(
      ToVpn(m.Vertices[i0], m.Normals[i0]),
      new VertexColor1Texture1(color, GetUv(m, i0)));
    var v1 = new VertexBuilder<VertexPositionNormal, VertexColor1Texture1, VertexEmpty>(
      ToVpn(m.Vertices[i1], m.Normals[i1]),
      new VertexColor1Texture1(color, GetUv(m, i1)));
    var v2 = new VertexBuilder<VertexPositionNormal, VertexColor1Texture1, VertexEmpty>(
      ToVpn(m.Vertices[i2], m.Normals[i2]),
      new VertexColor1Texture1(color, GetUv(m, i2)));
    prim.AddTriangle(v0, v1, v2);
  }

  // Rhino Z-up right-handed → glTF Y-up right-handed
  // (x, y, z) -> (x, z, -y)
  private VertexPositionNormal ToVpn(Point3f p, Vector3f n)
  {
    // Example: point (1, 2, 3) at scale 0.001 becomes (0.001, 0.003, -0.002); the normal is
    // remapped but not scaled.
    var pos = new Vector3(p.X, p.Z, -p.Y) * _scaleFactor;
    var nrm = new Vector3(n.X, n.Z, -n.Y);
    return new VertexPositionNormal(pos, nrm);
  }

  /// <summary>
  /// Indices beyond the texture coordinate count get (0, 0) instead of throwing.
  /// </summary>
  private static Vector2 GetUv(GeoMesh m, int i)
  {
    // This fallback avoids crashes when TextureCoordinates is empty.
    if (i >= m.TextureCoordinates.Count) return Vector2.Zero;
    var u = m.TextureCoordinates[i];
    // Use default Rhino UV orientation (no flip)
    return new Vector2(u.X, u.Y);
  }
}
