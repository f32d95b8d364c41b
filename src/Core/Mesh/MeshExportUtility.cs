using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenriLio.Observability;
using Eto.Forms;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace ZenriLio.Core.Mesh
{
    /// <summary>
    /// Turns picked Rhino objects into one mesh file for upload, as DAT or GLB. Model units are
    /// converted with the document's scale factor.
    /// </summary>
    public static class MeshExportUtility
    {
        public static string ExportAsDat(
            RhinoDoc doc,
            ObjRef[] objRefs,
            IProgress<int>? progress = null)
        {
            var scaleFactor = ScaleHelper.GetScaleFactor(doc);
            // ObjRefs that no longer resolve to an object are dropped, so progress indices count
            // only the objects that remain.
            var objects = objRefs
                .Select(objRef => objRef.Object())
                .Where(obj => obj != null)
                .ToList();

            return ExportAsDatCore(doc, objects, scaleFactor, progress);
        }

        public static string ExportAsGlb(
            RhinoDoc doc,
            ObjRef[] objRefs,
            IProgress<int>? progress = null)
        {
            var displayObjects = objRefs
                .Select(objRef => objRef.Object())
                .Where(obj => obj != null)
                .ToList();

            var scaleFactor = ScaleHelper.GetScaleFactor(doc);
            return ExportAsGlbCore(doc, displayObjects, scaleFactor, progress);
        }

        private static string ExportAsDatCore(
            RhinoDoc doc,
            IEnumerable<RhinoObject> objects,
            double scaleFactor,
            IProgress<int>? progress)
        {
            using var activity = Telemetry.Source.StartActivity("mesh.export_dat");
            activity?.SetTag("fenmetix.mesh.format", "dat");
            var objectList = objects.ToList();
            activity?.SetTag("fenmetix.mesh.object_count", objectList.Count);

            // Meshing parameters are picked once from the whole list and used for every object.
            var meshingParameters = MeshConverter.PickMeshingParameters(doc, objectList);
            var faceMeshes = new List<FaceMesh>();
            try
            {
                using (Telemetry.Source.StartActivity("mesh.convert"))
                {
                    for (var index = 0; index < objectList.Count; index++)
                    {
                        var rhinoObject = objectList[index];
                        // Reported before the object is converted, so skipped objects still
                        // advance the meter. StatusBarProgress ignores the value and counts calls
                        // instead.
                        progress?.Report(index);

                        var geometry = rhinoObject?.Geometry;
                        if (geometry == null)
                        {
                            // Logged one-based, so object 0 appears as 1.
                            Telemetry.Logger.LogDebug("Skipped object {index}: no geometry", index + 1);
                            continue;
                        }

                        var objectFaceMeshes = MeshConverter.ConvertGeometryToFaceMeshes(
                            doc,
                            geometry,
                            meshingParameters);

                        if (objectFaceMeshes == null || objectFaceMeshes.Count == 0)
                        {
                            Telemetry.Logger.LogDebug(
                                "Skipped object {index}: not convertible to mesh",
                                index + 1);
                            continue;
                        }

                        faceMeshes.AddRange(objectFaceMeshes);
                    }
                }

                using (Telemetry.Source.StartActivity("mesh.encode"))
                {
                    // Encoding stays inside the try, so the finally disposes the meshes only after
                    // packing. An empty list is passed on without complaint here, unlike the GLB
                    // path.
                    return MeshDataEncoder.PackFaceMeshesToFile(faceMeshes, scaleFactor);
                }
            }
            finally
            {
                // Runs on success and on failure, including when a later object's conversion
                // throws, so no converted mesh outlives this call.
                foreach (var faceMesh in faceMeshes)
                {
                    faceMesh.Mesh.Dispose();
                }
            }
        }

        private static string ExportAsGlbCore(
            RhinoDoc doc,
            IEnumerable<RhinoObject> displayObjects,
            double scaleFactor,
            IProgress<int>? progress)
        {
            // A null sequence counts as empty and gets the same "No objects" error.
            var objects = (displayObjects ?? Enumerable.Empty<RhinoObject>()).ToList();

            if (objects.Count == 0)
                throw new InvalidOperationException("No objects to export");

            using var activity = Telemetry.Source.StartActivity("mesh.export_glb");
            activity?.SetTag("fenmetix.mesh.format", "glb");
            activity?.SetTag("fenmetix.mesh.object_count", objects.Count);

            // The builder applies the scale, narrowed to float, so the scene node below uses the
            // identity transform.
            var builder = new GlbMeshBuilder(doc, (float)scaleFactor);
            var sceneBuilder = new SharpGLTF.Scenes.SceneBuilder();

            using (Telemetry.Source.StartActivity("mesh.build_display"))
            {
                var mesh = builder.BuildDisplayMesh(objects, progress);

                // Every object was skipped, so this throws rather than writing a GLB with no
                // geometry.
                if (builder.AddedMeshCount == 0)
                    throw new InvalidOperationException("No convertible geometry to export");

                var instance = sceneBuilder.AddRigidMesh(mesh, SharpGLTF.Transforms.AffineTransform.Identity);
                instance.Content.Name = "fenmetix_display";
                instance.Content.Extras = new System.Text.Json.Nodes.JsonObject
                {
                    ["fenmetixMeshType"] = "display"
                };
            }

            var model = sceneBuilder.ToGltf2();
            // A GUID in the name keeps repeated exports from overwriting each other. This method
            // never deletes the file; whoever receives the path owns it.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"fenmetix_export_{Guid.NewGuid()}.glb");

            using (Telemetry.Source.StartActivity("mesh.save_glb"))
            {
                model.SaveGLB(tempPath);
            }

            Telemetry.Logger.LogDebug("GLB export completed: {path}", tempPath);

            return tempPath;
        }
    }
}
