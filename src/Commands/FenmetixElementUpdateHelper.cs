using System.IO;
using ZenriLio.Core;
using ZenriLio.Core.Data;
using ZenriLio.Core.Mesh;
using ZenriLio.Messages;
using ZenriLio.Observability;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;

namespace ZenriLio.Commands;

/// <summary>
/// Shared steps for commands that re-export and re-upload the meshes of elements already recorded
/// in the document.
/// </summary>
internal static class FenmetixElementUpdateHelper
{
    /// <summary>
    /// Keeps the format next to the upload item, so metadata can be rewritten with the same format
    /// once the bulk response returns.
    /// </summary>
    private sealed class PendingBulkUpdate
    {
        public BulkUploadItem UploadItem { get; set; } = null!;

        public ExportFormat Format { get; set; }
    }

    public static bool EnsureProjectSelected(RhinoDoc doc)
    {
        if (doc.HasProject())
            return true;

        ConsoleLog.Error(
            "Error: No project selected for this document. Run SelectFenmetixProject first."
        );
        return false;
    }

    /// <summary>
    /// Lists the element ids recorded in the document and asks for one. Input is trimmed first.
    /// Returns null on cancel, on blank input, on an id not in the metadata, or on an id that is
    /// not a GUID.
    /// </summary>
    public static string? PromptForExistingElementId(RhinoDoc doc)
    {
        var elements = doc.GetAllElementMetadata();
        if (elements.Count == 0)
        {
            ConsoleLog.Info("No Fenmetix elements found in this document.");
            return null;
        }

        ConsoleLog.Info("Available element IDs:");
        foreach (var element in elements)
        {
            var label = string.IsNullOrWhiteSpace(element.Value.Name)
                ? string.Empty
                : $" ({element.Value.Name})";
            ConsoleLog.Info($"- {element.Key}{label}");
        }

        string? input = null;
        if (
            Rhino.Input.RhinoGet.GetString(
                "Enter element id",
                acceptNothing: false,
                ref input
            ) != Rhino.Commands.Result.Success
        )
        {
            return null;
        }

        input = input?.Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            ConsoleLog.Error("No element id provided.");
            return null;
        }

        // Membership is checked before GUID parsing, so a valid GUID that is absent from the
        // document is reported as not found.
        if (!elements.ContainsKey(input))
        {
            ConsoleLog.Error($"Element id not found in document metadata: {input}");
            return null;
        }

        // Only GUID-shaped ids can be sent through the v2 update path.
        if (!Guid.TryParse(input, out _))
        {
            ConsoleLog.Error($"Element id is not a valid UUID and cannot be updated via V2: {input}");
            return null;
        }

        return input;
    }

    /// <summary>
    /// Inverts the object-to-element links into a map from element id to objects. Keys compare
    /// case-insensitively, so ids that differ only in case merge into one entry. An object linked
    /// to several elements appears under each of them.
    /// </summary>
    public static Dictionary<string, List<RhinoObject>> BuildElementObjectMap(RhinoDoc doc)
    {
        var elementMap = new Dictionary<string, List<RhinoObject>>(StringComparer.OrdinalIgnoreCase);

        foreach (var obj in doc.Objects)
        {
            if (obj is not RhinoObject rhinoObject)
                continue;

            foreach (var associatedId in rhinoObject.GetAssociatedElementIds())
            {
                if (string.IsNullOrWhiteSpace(associatedId))
                    continue;

                if (!elementMap.TryGetValue(associatedId, out var associatedObjects))
                {
                    associatedObjects = [];
                    elementMap[associatedId] = associatedObjects;
                }

                associatedObjects.Add(rhinoObject);
            }
        }

        return elementMap;
    }

    /// <summary>
    /// Rebuilds the whole map and walks every document object on each call. Never returns null: a
    /// blank id or an id with no links gives an empty list.
    /// </summary>
    public static List<RhinoObject> GetAssociatedObjectsForElement(
        RhinoDoc doc,
        string? elementId
    )
    {
        if (string.IsNullOrWhiteSpace(elementId))
            return [];

        return BuildElementObjectMap(doc).TryGetValue(elementId, out var associatedObjects)
            ? associatedObjects
            : [];
    }

    /// <summary>
    /// Returns how many objects lost the link. A blank id clears nothing and returns 0. The
    /// element's metadata is left in place.
    /// </summary>
    public static int ClearAssociationsForElement(RhinoDoc doc, string elementId)
    {
        if (string.IsNullOrWhiteSpace(elementId))
            return 0;

        var cleared = 0;

        foreach (var obj in doc.Objects)
        {
            if (obj is not RhinoObject rhinoObject)
                continue;

            if (rhinoObject.DisassociateFromElement(elementId))
            {
                cleared++;
            }
        }

        return cleared;
    }

    /// <summary>
    /// Counts only objects that had at least one link. Element metadata is cleared even when that
    /// count is 0.
    /// </summary>
    public static int ClearAllFenmetixData(RhinoDoc doc)
    {
        var cleared = 0;

        foreach (var obj in doc.Objects)
        {
            if (obj is not RhinoObject rhinoObject)
                continue;

            if (rhinoObject.HasElementAssociations())
            {
                rhinoObject.ClearAllAssociations();
                cleared++;
            }
        }

        doc.ClearAllElementMetadata();
        return cleared;
    }

    /// <summary>
    /// Re-exports every element in the map and sends them as one bulk update. Returns true only
    /// when at least one item was sent and none failed. Skipped elements alone do not make it
    /// false.
    /// </summary>
    public static bool UpdateElements(
        RhinoDoc doc,
        IReadOnlyDictionary<string, List<RhinoObject>> elementMap
    )
    {
        if (!EnsureProjectSelected(doc))
            return false;

        if (elementMap == null || elementMap.Count == 0)
        {
            ConsoleLog.Info("Nothing to update.");
            return false;
        }

        var pending = new List<PendingBulkUpdate>(elementMap.Count);
        var skipped = 0;

        try
        {
            using (var progress = new StatusBarProgress(
                elementMap.Count,
                $"Updating {elementMap.Count} element(s)"
            ))
            {
                using (var batchPhase = Telemetry.Source.StartActivity(
                    "mesh.export_batch",
                    System.Diagnostics.ActivityKind.Internal
                ))
                {
                    batchPhase?.SetTag("fenmetix.mesh.object_count", elementMap.Count);
                    // Sorting by key makes the request order deterministic. pending[i] must stay
                    // aligned with response.Items[i].
                    foreach (var entry in elementMap.OrderBy(e => e.Key))
                    {
                        var elementId = entry.Key;
                        var objects = entry.Value;

                        try
                        {
                            // A non-GUID id is skipped before export, so no temp file is created
                            // for it.
                            if (!Guid.TryParse(elementId, out var requestElementGuid))
                            {
                                Telemetry.Logger.LogDebug(
                                    "Skipped element {elementId}: id is not a UUID and cannot be updated via V2",
                                    elementId
                                );
                                skipped++;
                                continue;
                            }

                            if (objects == null || objects.Count == 0)
                            {
                                Telemetry.Logger.LogDebug(
                                    "Skipped element {elementId}: no objects associated",
                                    elementId
                                );
                                skipped++;
                                continue;
                            }

                            // Each element is re-exported in the format it was created with.
                            // Missing metadata falls back to DAT.
                            var format = ResolveFormat(doc, elementId);

                            if (
                                !TryExportMesh(
                                    doc,
                                    objects,
                                    format,
                                    out var tempFilePath,
                                    out var fileType,
                                    out var contentType
                                )
                            )
                            {
                                ConsoleLog.Warning($"Skipping element {elementId}: export failed.");
                                skipped++;
                                continue;
                            }

                            // Only successful exports are added, so pending holds exactly the
                            // files to send and delete, in request order.
                            pending.Add(
                                new PendingBulkUpdate
                                {
                                    UploadItem = new BulkUploadItem
                                    {
                                        FilePath = tempFilePath!,
                                        Filename = Path.GetFileName(tempFilePath!),
                                        ContentType = contentType!,
                                        FileType = fileType!,
                                        Mode = "update",
                                        ElementId = requestElementGuid.ToString(),
                                    },
                                    Format = format,
                                }
                            );
                        }
                        finally
                        {
                            // In a finally so progress is reported for every element, including
                            // skipped ones.
                            progress.Report(0);
                        }
                    }
                }
            }

            if (pending.Count == 0)
            {
                ConsoleLog.Info("Nothing to update.");
                return false;
            }

            ConsoleLog.Info($"Updating {pending.Count} element(s) in bulk...");

            var projectId = doc.GetProjectId();
            var uploadItems = pending.Select(p => p.UploadItem).ToList();

            var response = Task.Run(async () =>
                await FenmetixCore.Singleton.HttpClient.BulkSendMeshesToServer(projectId, uploadItems)
            ).GetAwaiter()
            .GetResult();

            // Responses pair with requests by position, so a count mismatch aborts without
            // touching any local metadata.
            if (response?.Items == null || response.Items.Count != pending.Count)
            {
                ConsoleLog.Error(
                    $"Error: Bulk update returned {response?.Items?.Count ?? 0} items for {pending.Count} requested"
                );
                return false;
            }

            var updated = 0;
            var failed = 0;
            for (var i = 0; i < response.Items.Count; i++)
            {
                var item = response.Items[i];
                var requestId = pending[i].UploadItem.ElementId;
                if (!item.IsSuccess)
                {
                    failed++;
                    ConsoleLog.Warning(
                        $"  ✗ {requestId}: {item.Error ?? "unknown error"}"
                    );
                    continue;
                }

                // Metadata is rewritten only when the server returns a name. Otherwise the
                // existing record stays as it was.
                if (!string.IsNullOrWhiteSpace(item.ElementName))
                {
                    doc.SetElementMetadata(requestId, item.ElementName, pending[i].Format);
                }

                updated++;
            }

            var summary = $"Updated {updated} element(s)";
            if (skipped > 0)
                summary += $", skipped {skipped}";
            if (failed > 0)
                summary += $", {failed} failed";

            ConsoleLog.Info((failed > 0 ? summary : $"✔ {summary}") + ".");
            if (failed > 0)
            {
                Telemetry.Logger.LogWarning(
                    "Bulk update finished with failures: {updated} updated, {failed} failed, {skipped} skipped",
                    updated,
                    failed,
                    skipped
                );
            }
            else
            {
                Telemetry.Logger.LogInformation(
                    "Bulk update finished: {updated} updated, {skipped} skipped",
                    updated,
                    skipped
                );
            }
            // Skipped elements do not affect the result; only server-side failures do.
            return failed == 0;
        }
        catch (Exception ex)
        {
            Telemetry.ReportException(
                ex,
                "update_all",
                new Dictionary<string, object> { ["projectId"] = doc.GetProjectId() }
            );
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns on an empty list or a mismatched
            // response.
            foreach (var entry in pending)
            {
                var path = entry.UploadItem.FilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    continue;

                try
                {
                    File.Delete(path);
                }
                catch (IOException ioEx)
                {
                    ConsoleLog.Warning($"Warning: Could not delete temporary file: {ioEx.Message}");
                    Telemetry.Logger.LogWarning(ioEx, "Could not delete temporary file {path}", path);
                }
            }
        }
    }

    /// <summary>
    /// Updates a single element through the v2 prepare/upload/commit flow. The id is trimmed and
    /// must parse as a GUID, and null objects are dropped before export.
    /// </summary>
    public static bool UpdateElement(RhinoDoc doc, string? elementId, IEnumerable<RhinoObject>? objects)
    {
        if (!EnsureProjectSelected(doc))
            return false;

        elementId = elementId?.Trim();
        if (string.IsNullOrWhiteSpace(elementId))
        {
            ConsoleLog.Error("Error: Element id is missing for update.");
            return false;
        }

        if (!Guid.TryParse(elementId, out var requestElementGuid))
        {
            ConsoleLog.Error($"Error: Element id must be a UUID for V2 updates: {elementId}");
            return false;
        }

        // The server receives the normalised GUID string. Local metadata and messages use the
        // trimmed input as given.
        var requestElementId = requestElementGuid.ToString();

        var objectList = objects?.Where(obj => obj != null).ToList() ?? [];
        if (objectList.Count == 0)
        {
            ConsoleLog.Error($"No objects associated with element {elementId}.");
            return false;
        }

        var format = ResolveFormat(doc, elementId);
        string? tempFilePath = null;

        try
        {
            string? fileType;
            string? contentType;
            // The progress bar is disposed as soon as the export finishes, before the upload
            // begins.
            using (var progress = new StatusBarProgress(objectList.Count, $"Updating {objectList.Count} object(s)"))
            {
                if (
                    !TryExportMesh(
                        doc,
                        objectList,
                        format,
                        out tempFilePath,
                        out fileType,
                        out contentType,
                        progress
                    )
                )
                {
                    return false;
                }
            }

            var filename = Path.GetFileName(tempFilePath);

            var response = Task.Run(async () =>
                await FenmetixCore.Singleton.HttpClient.SendMeshToServerV2FromFile(
                    tempFilePath!,
                    doc.GetProjectId(),
                    filename,
                    contentType,
                    fileType,
                    requestElementId
                )
            )
            .GetAwaiter()
            .GetResult();

            // The name is rewritten only when the commit returns one.
            if (!string.IsNullOrWhiteSpace(response.ElementName))
            {
                doc.SetElementMetadata(elementId, response.ElementName, format);
            }

            ConsoleLog.Info($"✔ Updated element {elementId}");
            return true;
        }
        catch (Exception ex)
        {
            Telemetry.ReportException(ex, "update_element", new Dictionary<string, object> { ["elementId"] = elementId });
            return false;
        }
        finally
        {
            // CleanupTempFile accepts a null path, which is what it gets when the export failed
            // before producing a file.
            CleanupTempFile(tempFilePath);
        }
    }

    /// <summary>
    /// Returns the format recorded for the element, or DAT with a warning when there is no record.
    /// </summary>
    private static ExportFormat ResolveFormat(RhinoDoc doc, string elementId)
    {
        var metadata = doc.GetElementMetadata(elementId);
        if (metadata != null)
            return metadata.Format;

        ConsoleLog.Warning(
            $"Warning: Element metadata not found for {elementId}. Defaulting to DAT export."
        );
        return ExportFormat.Dat;
    }

    /// <summary>
    /// Returns true only with a non-blank temp file path. On false the outputs must not be used.
    /// </summary>
    private static bool TryExportMesh(
        RhinoDoc doc,
        IReadOnlyCollection<RhinoObject> objects,
        ExportFormat format,
        out string? tempFilePath,
        out string? fileType,
        out string? contentType,
        IProgress<int>? progress = null
    )
    {
        tempFilePath = null;
        fileType = null;
        contentType = null;

        try
        {
            // Each object is looked up again by id in the document rather than used as passed.
            var objRefs = objects
                .Select(obj => new Rhino.DocObjects.ObjRef(doc, obj.Id))
                .ToArray();
            if (objRefs.Length == 0)
            {
                ConsoleLog.Error("No valid objects to export.");
                return false;
            }

            switch (format)
            {
                case ExportFormat.Glb:
                    tempFilePath = MeshExportUtility.ExportAsGlb(doc, objRefs, progress);
                    fileType = "glb";
                    contentType = "model/gltf-binary";
                    break;
                case ExportFormat.Dat:
                // Any value other than Glb, including undefined enum values, is exported as DAT.
                default:
                    tempFilePath = MeshExportUtility.ExportAsDat(doc, objRefs, progress);
                    fileType = "dat";
                    contentType = "application/octet-stream";
                    break;
            }
        }
        catch (Exception ex)
        {
            ConsoleLog.Error($"Error exporting mesh: {ex.Message}");
            Telemetry.CaptureSentryException(ex, "export_mesh");
            return false;
        }

        if (string.IsNullOrWhiteSpace(tempFilePath))
        {
            ConsoleLog.Error("Error: Failed to create export file.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Catches every exception so that cleanup in a finally never replaces the caller's result with
    /// an error.
    /// </summary>
    private static void CleanupTempFile(string? tempFilePath)
    {
        if (string.IsNullOrWhiteSpace(tempFilePath) || !File.Exists(tempFilePath))
            return;

        try
        {
            File.Delete(tempFilePath);
        }
        catch (Exception ex)
        {
            ConsoleLog.Warning($"Warning: Could not delete temporary file: {ex.Message}");
            Telemetry.Logger.LogWarning(ex, "Could not delete temporary file {path}", tempFilePath);
        }
    }
}
