using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Rhino.Geometry;

namespace ZenriLio.Core.Mesh;

/// <summary>
/// Encodes mesh data into the same format as C# Decoder.Decode() expects.
/// This allows for fast decoding without JavaScript round-trips.
/// </summary>
public static class MeshDataEncoder
{
  // Must match Decoder.cs FourCC constant: 'ARCL' (0x4C435241) in little-endian
  private const uint ExpectedFourCc = 0x4C435241;
  /// <summary>
  /// Header is four uint32 fields: FourCC, version, coordinate count, index count.
  /// </summary>
  private const uint ExpectedVersion = 2;

  /// <summary>
  /// Calculate exact size of mesh data section for a given vertex/triangle counts.
  /// Formula: vertices*24 + triangles*12 + vertices*12
  /// </summary>
  private static long CalculateMeshDataSize(long vertexCount, long triangleCount)
  {
    // Positions are 3 doubles, indices 3 uint32, and normals 3 floats. Example: 1,000 vertices and
    // 2,000 triangles give 24,000 + 24,000 + 12,000 = 60,000 bytes.
    return (vertexCount * 3 * 8) + (triangleCount * 3 * 4) + (vertexCount * 3 * 4);
  }

  /// <summary>
  /// Check if mesh would overflow uint32 in header (vertexDataCount or indexCount).
  /// </summary>
  private static bool WouldOverflowHeader(long vertexDataCount, long indexCount)
  {
    return vertexDataCount > uint.MaxValue || indexCount > uint.MaxValue;
  }

  /// <summary>
  /// Pack multiple Rhino meshes directly to a temporary file, adding each mesh incrementally.
  /// This avoids loading the entire model into memory at once.
  /// </summary>
  /// <param name="faceMeshes">Collection of Rhino meshes to combine</param>
  /// <param name="scaleFactor">Scale factor for vertex coordinates</param>
  /// <returns>Path to the temporary file containing the uncompressed mesh data, with metadata header</returns>
  public static string PackFaceMeshesToFile(IReadOnlyList<FaceMesh> faceMeshes, double scaleFactor)
  {
    var tempDir = Path.GetTempPath();
    // Check if temp directory exists and is writable
    if (string.IsNullOrEmpty(tempDir) || !Directory.Exists(tempDir))
      throw new IOException("Unable to access system temp directory");

    var tempFile = Path.Combine(tempDir, $"fenmetix_mesh_{Guid.NewGuid()}.dat");

    // Create file stream directly - surely no need to buffer in memory if we're writing to disk?
    using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.Delete, 8192); // 8KB buffer
    using var writer = new BinaryWriter(fileStream);

    // Write placeholder header (will update later)
    writer.Write(ExpectedFourCc);
    writer.Write(ExpectedVersion);
    // Positions are kept so the counts can be written back once all the data is out.
    var vertexCountPos = fileStream.Position;
    writer.Write((uint)0); // Placeholder
    var triangleCountPos = fileStream.Position;
    writer.Write((uint)0); // Placeholder

    // Track totals incrementally (no need to accumulate all vertices in memory first)
    long vertexCount = 0;
    var totalTriangles = 0;

    // Write vertices (appending each mesh incrementally)
    foreach (var faceMesh in faceMeshes)
    {
      var mesh = faceMesh.Mesh;
      // Face count, used only as the groups list capacity; quads add two entries each.
      totalTriangles += mesh.Faces.Count;

      // The normal section must hold one normal per vertex, in the same order as the positions.
      if (mesh.Normals.Count != mesh.Vertices.Count)
        mesh.Normals.ComputeNormals();

      // Write vertices directly - no intermediate buffering
      foreach (var v in mesh.Vertices)
      {
        writer.Write(v.X * scaleFactor);
        writer.Write(v.Y * scaleFactor);
        writer.Write(v.Z * scaleFactor);
        // Counts coordinates, not vertices; the header stores three per vertex.
        vertexCount += 3;
      }
    }

    // Write triangles and build group list
    long triangleCount = 0; // Actual triangles written
    uint groupID = 1;
    uint vertexOffset = 0;
    var groups = new List<uint>(totalTriangles);

    foreach (var faceMesh in faceMeshes)
    {
      var mesh = faceMesh.Mesh;
      // Each Brep face gets its own id starting at 1. All other meshes share 0.
      var groupIndex = faceMesh.IsBrepFace ? groupID++ : 0;

      foreach (var face in mesh.Faces)
      {
        if (face.IsTriangle)
        {
          writer.Write(vertexOffset + (uint)face.A);
          writer.Write(vertexOffset + (uint)face.B);
          writer.Write(vertexOffset + (uint)face.C);
          triangleCount += 3;
          groups.Add(groupIndex);
        }
        else if (face.IsQuad)
        {
          writer.Write(vertexOffset + (uint)face.A);
          writer.Write(vertexOffset + (uint)face.B);
          writer.Write(vertexOffset + (uint)face.C);
          writer.Write(vertexOffset + (uint)face.A);
          writer.Write(vertexOffset + (uint)face.C);
          writer.Write(vertexOffset + (uint)face.D);
          triangleCount += 6;
          groups.Add(groupIndex);
          groups.Add(groupIndex);
        }
      }

      // Shifts the next mesh's indices past the vertices already written, since vertices were
      // written in this same mesh order.
      vertexOffset += (uint)mesh.Vertices.Count;
    }

    // Write groups
    foreach (var g in groups)
    {
      writer.Write(g);
    }

    // Write normals
    foreach (var bundle in faceMeshes)
    {
      foreach (var normal in bundle.Mesh.Normals)
      {
        var unitNormal = normal;
        // Unitizes the copy only; the mesh's own normals are left unchanged.
        unitNormal.Unitize();
        writer.Write(unitNormal.X);
        writer.Write(unitNormal.Y);
        writer.Write(unitNormal.Z);
      }
    }

    // Validate
    if (vertexCount == 0 || triangleCount == 0)
    {
      // Clean up on error - but we can't easily do that over SignalR
      if (File.Exists(tempFile))
        File.Delete(tempFile);

      throw new InvalidOperationException("Combined mesh is empty or invalid");
    }

    // Counters hold coordinates and indices, three per vertex or triangle.
    var actualTriangleCount = triangleCount / 3;
    var actualVertexCount = vertexCount / 3;

    // If mesh exceeds uint32 limits (overflow in dataCount fields), error out
    if (WouldOverflowHeader(vertexCount, triangleCount))
    {
      // Clean up on error - but we can't easily do that over SignalR
      if (File.Exists(tempFile))
        File.Delete(tempFile);

      var estimatedSize = CalculateMeshDataSize(actualVertexCount, actualTriangleCount);

      throw new InvalidOperationException(
        $"Mesh too large for export format (uint32 overflow in header).\n" +
        $"Vertices: {actualVertexCount:N0}, Triangles: {actualTriangleCount:N0}\n" +
        $"Data size: {estimatedSize / 1_000_000:N0}MB\n" +
        $"Try selecting fewer objects.");
    }

    // Update header counts
    fileStream.Seek(vertexCountPos, SeekOrigin.Begin);
    // Replaces the placeholders with the coordinate and index counts actually written.
    writer.Write((uint)vertexCount);
    fileStream.Seek(triangleCountPos, SeekOrigin.Begin);
    writer.Write((uint)triangleCount);

    return tempFile;
  }
}
