/*
 * Turns Rhino geometry into meshes in two shapes: ConvertGeometryToMesh merges all of one object
 * into a single mesh, while ConvertGeometryToFaceMeshes returns one mesh per Brep face, SubD or
 * mesh, tagged by origin. PickMeshingParameters runs first over the whole selection, estimating
 * the total face count to choose the one parameter set both paths then use. Block instances expand
 * recursively through their definition, with the instance transform applied. Returned meshes are
 * new objects for the caller to dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ZenriLio.Core.Mesh;

/// <summary>
/// The flag is true only for meshes made from Brep or Surface faces, never for SubD or mesh input.
/// </summary>
public readonly struct FaceMesh(Rhino.Geometry.Mesh mesh, bool isBrepFace)
{
  public Rhino.Geometry.Mesh Mesh { get; } = mesh;
  public bool IsBrepFace { get; } = isBrepFace;
}

public static class MeshConverter
{
  /// <summary>
  /// Estimated faces per Brep face, and the flat estimate for a lone Surface.
  /// </summary>
  private const int BrepFastFaceMultiplier = 65;

  // Default meshing is much slower than the equivalent Grasshopper baking path
  // for many medium/high-face objects. Match the observed usable speed/size
  // tradeoff by switching the whole export to FastRenderMesh above a face-count
  // threshold instead of relying on RhinoCommon's blank settings.
  private const int FastRenderMeshFallbackThreshold = 300000;

  public static MeshingParameters PickMeshingParameters(
    RhinoDoc doc,
    IReadOnlyCollection<RhinoObject> objects)
  {
    var faceCount = 0;
    foreach (var obj in objects)
    {
      if (obj?.Geometry is not null)
        faceCount += EstimateGeometryFastFaces(doc, obj.Geometry);
    }

    // Example: 5,000 Brep faces estimate to 325,000, above the threshold, so the whole export uses
    // FastRenderMesh; 4,000 faces (260,000) stay on Default, as does exactly 300,000.
    return faceCount > FastRenderMeshFallbackThreshold
      ? MeshingParameters.FastRenderMesh
      : MeshingParameters.Default;
  }

  private static int EstimateGeometryFastFaces(RhinoDoc doc, GeometryBase geometry)
  {
    // SubD estimates 4^3 = 64 faces per face, matching the level-3 subdivision used below; block
    // references sum their definition's objects recursively, and a missing definition or any other
    // type counts 0.
    return geometry switch
    {
      // Rhino's app default for new Breps (custom meshing parameters off) is
      // Jagged and Fine: 0 maximum angle, 0.01 edge-ratio tolerance, 0.25
      // relative minimum edge length, and default aspect ratio (6). This changes
      // the default Fast-render fast-face estimate from x3 to x65.
      Brep brep => brep.Faces.Count * BrepFastFaceMultiplier,
      Rhino.Geometry.Mesh mesh => mesh.Faces.Count,
      Surface => BrepFastFaceMultiplier,
      SubD subD => subD.Faces.Count * (int)Math.Pow(4, 3),
      InstanceReferenceGeometry blockRef =>
        doc.InstanceDefinitions.FindId(blockRef.ParentIdefId)
          ?.GetObjects()
          ?.Sum(obj => EstimateGeometryFastFaces(doc, obj.Geometry)) ?? 0,
      _ => 0
    };
  }

  public static Rhino.Geometry.Mesh? ConvertGeometryToMesh(RhinoDoc doc, GeometryBase geometry, MeshingParameters meshingParameters)
  {
    Rhino.Geometry.Mesh? mesh = null;

    switch (geometry)
    {
      case Brep brep:
        // Create mesh from each brep face and combine
        var meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, meshingParameters);
        // A null result leaves mesh null for the final check; each face mesh is disposed after
        // being appended.
        if (meshes != null)
        {
          mesh = new Rhino.Geometry.Mesh();
          foreach (var m in meshes)
          {
            mesh.Append(m);
            m.Dispose();
          }
        }
        break;

      case SubD subD:
        // Subdivision level 3 is fixed, so meshingParameters do not affect SubD output.
        mesh = Rhino.Geometry.Mesh.CreateFromSubD(subD, 3);
        break;

      case Surface surface:
        mesh = Rhino.Geometry.Mesh.CreateFromSurface(surface, meshingParameters);
        break;

      case InstanceReferenceGeometry blockRef:
        // Expand block instance - recursively convert contained geometry
        var idef = doc.InstanceDefinitions.FindId(blockRef.ParentIdefId);
        if (idef == null)
        {
          Observability.ConsoleLog.Warning($"Warning: Could not find instance definition for block");
          break;
        }

        mesh = new Rhino.Geometry.Mesh();
        // Nested blocks recurse, so an inner instance transform is applied before the outer one.
        foreach (var obj in idef.GetObjects() ?? [])
        {
          var blockMesh = ConvertGeometryToMesh(doc, obj.Geometry, meshingParameters);
          if (blockMesh != null)
          {
            mesh.Append(blockMesh);
            blockMesh.Dispose();
          }
        }
        // Apply block instance transform
        mesh.Transform(blockRef.Xform);
        break;

      case Rhino.Geometry.Mesh existingMesh:
        mesh = existingMesh.DuplicateMesh();
        break;

      default:
        Observability.ConsoleLog.Warning($"Warning: Unable to convert object to mesh (unsupported geometry type: {geometry?.GetType().Name})");
        break;
    }

    // IsValid is not tested here, so callers check it themselves.
    if (mesh is null or { Vertices.Count: 0 } or { Faces.Count: 0 })
    {
      mesh?.Dispose();
      return null;
    }

    return mesh;
  }

  public static IReadOnlyList<FaceMesh> ConvertGeometryToFaceMeshes(
    RhinoDoc doc,
    GeometryBase geometry,
    MeshingParameters meshingParameters)
  {
    var faceMeshes = new List<FaceMesh>();
    AppendFaceMeshes(doc, geometry, meshingParameters, faceMeshes);
    return faceMeshes;
  }

  private static void AppendFaceMeshes(
    RhinoDoc doc,
    GeometryBase? geometry,
    MeshingParameters meshingParameters,
    List<FaceMesh> faceMeshes)
  {
    if (geometry is null) return;

    switch (geometry)
    {
      case Brep brep:
        MeshBrepFaces(brep, meshingParameters, faceMeshes);
        break;

      case SubD subD:
        var subDMesh = Rhino.Geometry.Mesh.CreateFromSubD(subD, 3);
        // Only non-empty valid meshes are kept; anything else is disposed.
        if (subDMesh is { Vertices.Count: > 0, Faces.Count: > 0, IsValid: true })
          faceMeshes.Add(new FaceMesh(subDMesh, false));
        else
          subDMesh?.Dispose();
        break;

      case Surface surface:
        // The Surface becomes a temporary Brep so its face is tagged as a Brep face; the Brep is
        // disposed after meshing.
        var surfaceBrep = surface.ToBrep();
        if (surfaceBrep is not null)
        {
          MeshBrepFaces(surfaceBrep, meshingParameters, faceMeshes);
          surfaceBrep.Dispose();
        }
        break;

      case InstanceReferenceGeometry blockRef:
        var idef = doc.InstanceDefinitions.FindId(blockRef.ParentIdefId);
        if (idef == null)
        {
          Observability.ConsoleLog.Warning($"Warning: Could not find instance definition for block");
          break;
        }
        foreach (var obj in idef.GetObjects() ?? [])
        {
          // A separate list lets the instance transform touch only this block's meshes, not those
          // already collected.
          var nestedMeshes = new List<FaceMesh>();
          AppendFaceMeshes(doc, obj.Geometry, meshingParameters, nestedMeshes);
          // Apply block instance transform to every nested face mesh
          foreach (var nestedMesh in nestedMeshes)
          {
            nestedMesh.Mesh.Transform(blockRef.Xform);
            faceMeshes.Add(nestedMesh);
          }
        }
        break;

      case Rhino.Geometry.Mesh mesh:
        // Duplicating lets the caller dispose the result without affecting the source mesh.
        var duplicate = mesh.DuplicateMesh();
        if (duplicate is { Vertices.Count: > 0, Faces.Count: > 0, IsValid: true })
          faceMeshes.Add(new FaceMesh(duplicate, false));
        else
          duplicate?.Dispose();
        break;

      default:
        Observability.ConsoleLog.Warning(
          $"Warning: Unable to convert object to mesh (unsupported geometry type: {geometry?.GetType().Name})");
        break;
    }
  }

  private static void MeshBrepFaces(
    Brep brep,
    MeshingParameters meshingParameters,
    List<FaceMesh> faceMeshes)
  {
    // Each face mesh is checked on its own, so one bad face drops only itself.
    var meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, meshingParameters);
    if (meshes == null) return;

    foreach (var mesh in meshes)
    {
      if (mesh is { Vertices.Count: > 0, Faces.Count: > 0, IsValid: true })
        faceMeshes.Add(new FaceMesh(mesh, true));
      else
        mesh?.Dispose();
    }
  }
}
