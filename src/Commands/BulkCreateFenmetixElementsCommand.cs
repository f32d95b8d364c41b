/*
 * Turns each selected Rhino object into its own element on the Fenmetix server. Every object is
 * exported to a separate temporary mesh file, all files go up in one bulk request, and each
 * successful reply's element metadata is stored on the document and linked back to its object.
 * Three lists (upload items, temp paths, object refs) grow together, and only for objects that
 * exported, so index i in the server reply maps to the matching object. A project must already be
 * bound to the document, and the finally block deletes the temporary files on every exit path.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZenriLio.Core;
using ZenriLio.Core.Data;
using ZenriLio.Core.Mesh;
using ZenriLio.Messages;
using ZenriLio.Observability;
using ZenriLio.UI;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using CommandResult = Rhino.Commands.Result;

namespace ZenriLio.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class BulkCreateFenmetixElementsCommand : Command
    {
        public override string EnglishName => "BulkCreateFenmetixElements";

        protected override CommandResult RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The using declaration keeps the command-level telemetry scope open until RunCommand
            // returns, whichever path it leaves by.
            using var _ = Telemetry.StartCommand("bulk_create");

            if (!doc.HasProject())
            {
                ConsoleLog.Error(
                    "Error: No project selected for this document. Run SelectFenmetixProject first."
                );
                return CommandResult.Failure;
            }

            var projectId = doc.GetProjectId();
            var projectName = doc.GetProjectName();

            ConsoleLog.Info($"Creating elements in project: {projectName}");

            CommandResult getResult;
            ObjRef[]? objRefs;
            // getResult and objRefs are declared outside this block so the selection activity can
            // end before the results are checked.
            using (var selectPhase = Telemetry.Source.StartActivity("select_objects"))
            {
                getResult = RhinoGet.GetMultipleObjects(
                    "Select objects to create Fenmetix elements (one per object)",
                    acceptNothing: false,
                    ObjectType.AnyObject,
                    out objRefs
                );
                // objRefs can be null at this point, so the tag falls back to 0.
                selectPhase?.SetTag("fenmetix.selected_count", objRefs?.Length ?? 0);
            }

            // Any non-success result from the selection prompt is passed straight back, so a
            // cancelled prompt ends as Cancel rather than Failure.
            if (getResult != CommandResult.Success)
                return getResult;

            if (objRefs == null || objRefs.Length == 0)
            {
                ConsoleLog.Error("No objects selected");
                return CommandResult.Failure;
            }

            ExportFormat? exportFormat;
            using (var formatPhase = Telemetry.Source.StartActivity("select_format"))
            {
                // Scripted runs get Dat without a prompt. Otherwise null means no format was
                // chosen in the dialog.
                exportFormat = GetExportFormat(mode);
                formatPhase?.SetTag("fenmetix.format", exportFormat?.ToString());
            }

            if (exportFormat == null)
            {
                ConsoleLog.Info("Export cancelled");
                return CommandResult.Cancel;
            }

            ConsoleLog.Info($"Exporting {objRefs.Length} objects as {exportFormat.Value}...");

            // The file type and content type are fixed once because every object uses the same
            // format. For example, Glb gives "glb" and "model/gltf-binary".
            var fileType = exportFormat.Value == ExportFormat.Dat ? "dat" : "glb";
            var contentType = exportFormat.Value == ExportFormat.Dat
                ? "application/octet-stream"
                : "model/gltf-binary";

            var items = new List<BulkUploadItem>(objRefs.Length);
            var tempPaths = new List<string>(objRefs.Length);
            var rhinoObjsInOrder = new List<ObjRef>(objRefs.Length);
            // Counts objects whose export threw or returned no path. These never reach the upload,
            // so items.Count plus skipped equals objRefs.Length.
            var skipped = 0;

            try
            {
                using (var progress = new StatusBarProgress(
                    objRefs.Length,
                    $"Exporting {objRefs.Length} object(s)"
                ))
                using (var exportPhase = Telemetry.Source.StartActivity(
                    "mesh.export_batch",
                    System.Diagnostics.ActivityKind.Internal))
                {
                    exportPhase?.SetTag(
                        "fenmetix.mesh.object_count",
                        objRefs.Length
                    );
                    // Each object is exported alone, as a one-element array, so that each file
                    // becomes exactly one element.
                    foreach (var objRef in objRefs)
                    {
                        string? singlePath;
                        try
                        {
                            singlePath = exportFormat.Value == ExportFormat.Dat
                                ? MeshExportUtility.ExportAsDat(doc, new[] { objRef })
                                : MeshExportUtility.ExportAsGlb(doc, new[] { objRef });
                        }
                        catch (Exception ex)
                        {
                            // A failing export skips only that object. Progress still advances, so
                            // the bar reaches its total.
                            skipped++;
                            ConsoleLog.Warning($"Skipping object: {ex.Message}");
                            Telemetry.CaptureSentryException(ex, "export_mesh");
                            progress.Report(0);
                            continue;
                        }

                        // A null or empty path means the object yielded no mesh, so no upload item
                        // is made for it.
                        if (string.IsNullOrEmpty(singlePath))
                        {
                            skipped++;
                            ConsoleLog.Warning("Skipping object: export produced no mesh.");
                            progress.Report(0);
                            continue;
                        }

                        // The path is recorded before anything else can throw, so the finally
                        // block can delete the file.
                        tempPaths.Add(singlePath);
                        items.Add(
                            new BulkUploadItem
                            {
                                FilePath = singlePath,
                                Filename = Path.GetFileName(singlePath),
                                ContentType = contentType,
                                FileType = fileType,
                                Mode = "create",
                            }
                        );
                        // Adding the object here, in step with items, keeps index i aligned
                        // between the upload list and the Rhino objects.
                        rhinoObjsInOrder.Add(objRef);
                        progress.Report(0);
                    }
                }

                // This is reached when every object was skipped. The finally block still runs and
                // has nothing to delete.
                if (items.Count == 0)
                {
                    ConsoleLog.Error("Error: No selected objects could be converted to a mesh.");
                    return CommandResult.Failure;
                }

                ConsoleLog.Info($"Uploading {items.Count} elements to Fenmetix server...");

                // Blocks the command until the async bulk upload completes, running it on the
                // thread pool and waiting synchronously for its result.
                var commitResult = Task.Run(async () =>
                    await FenmetixCore.Singleton.HttpClient.BulkSendMeshesToServer(
                        projectId,
                        items
                    )
                ).GetAwaiter().GetResult();

                // The reply is read by position, so a count mismatch aborts before any metadata is
                // written. For example, 5 items sent and 4 returned fails the whole command.
                if (commitResult?.Items == null || commitResult.Items.Count != items.Count)
                {
                    ConsoleLog.Error(
                        $"Error: Bulk commit returned {commitResult?.Items?.Count ?? 0} items for {items.Count} requested"
                    );
                    return CommandResult.Failure;
                }

                var created = 0;
                var failed = 0;
                // The same index i addresses commitResult.Items, items and rhinoObjsInOrder.
                for (var i = 0; i < commitResult.Items.Count; i++)
                {
                    var item = commitResult.Items[i];
                    if (!item.IsSuccess)
                    {
                        failed++;
                        ConsoleLog.Warning(
                            $"  ✗ {items[i].Filename}: {item.Error ?? "unknown error"}"
                        );
                        continue;
                    }

                    var elementId = item.ElementId;
                    // An item can report success yet carry no element id. It is counted as failed
                    // because there is nothing to link the object to.
                    if (string.IsNullOrEmpty(elementId))
                    {
                        failed++;
                        ConsoleLog.Warning(
                            $"  ✗ {items[i].Filename}: empty elementId in response"
                        );
                        continue;
                    }

                    // The name falls back from the server's name, to the trimmed upload filename,
                    // to "Rhino model".
                    var elementName = !string.IsNullOrWhiteSpace(item.ElementName)
                        ? item.ElementName!
                        : string.IsNullOrWhiteSpace(items[i].Filename)
                            ? "Rhino model"
                            : items[i].Filename!.Trim();

                    // The element metadata is stored in the document first, and then the Rhino
                    // object is tagged with the same element id.
                    doc.SetElementMetadata(elementId, elementName, exportFormat.Value);
                    rhinoObjsInOrder[i].Object().AssociateWithElement(doc, elementId);

                    Telemetry.Logger.LogDebug(
                        "Created element {name} ({id})",
                        elementName,
                        elementId
                    );
                    created++;
                }

                // For example, 3 created, 1 skipped and 0 failed prints "✔ Created 3 element(s), 1
                // skipped.", while any failure drops the check mark.
                var summary = $"Created {created} element(s)";
                if (skipped > 0)
                    summary += $", {skipped} skipped";
                if (failed > 0)
                    summary += $", {failed} failed";

                ConsoleLog.Info((failed > 0 ? summary : $"✔ {summary}") + ".");
                if (failed > 0)
                {
                    Telemetry.Logger.LogWarning(
                        "Bulk create finished with failures: {created} created, {failed} failed, {skipped} skipped of {total}",
                        created,
                        failed,
                        skipped,
                        objRefs.Length
                    );
                }
                else
                {
                    Telemetry.Logger.LogInformation(
                        "Bulk create finished: {created} created, {skipped} skipped",
                        created,
                        skipped
                    );
                }

                // Skipped objects alone do not make the command fail. It succeeds only when at
                // least one element was created and none failed.
                return created > 0 && failed == 0 ? CommandResult.Success : CommandResult.Failure;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is reported with the project id and turned into
                // Failure. The finally block still cleans up afterwards.
                Telemetry.ReportException(
                    ex,
                    "bulk_create",
                    new Dictionary<string, object> { ["projectId"] = projectId }
                );
                return CommandResult.Failure;
            }
            finally
            {
                // Runs after every return inside the try, including the early ones. Only
                // IOException is caught, so a failed delete warns without changing the command
                // result.
                foreach (var path in tempPaths)
                {
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                        continue;

                    try
                    {
                        File.Delete(path);
                    }
                    catch (IOException ioEx)
                    {
                        ConsoleLog.Warning(
                            $"Warning: Could not delete temporary file: {ioEx.Message}"
                        );
                        Telemetry.Logger.LogWarning(
                            ioEx,
                            "Could not delete temporary file {path}",
                            path
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Scripted mode always yields Dat with no UI. Interactive mode shows a modal format dialog
        /// over the Rhino main window, and the caller treats a null result as a cancel.
        /// </summary>
        private ExportFormat? GetExportFormat(RunMode mode)
        {
            if (mode == RunMode.Scripted)
            {
                return ExportFormat.Dat;
            }

            using var dialog = new ExportFormatDialog();
            return dialog.ShowModal(RhinoEtoApp.MainWindow);
        }
    }
}
