/*
 * Creates a server element from user-picked Rhino objects. It checks that the document has a
 * project, asks for objects and an export format, writes them to a temporary file through
 * MeshExportUtility, and uploads that file. It then stores element metadata on the document and
 * tags the selected objects with the returned element id. Cancelling either prompt ends the
 * command before any file is written. After export begins, exceptions are reported and become
 * Failure, and the finally block deletes whatever temporary file was produced.
 */
using ZenriLio.Observability;
using ZenriLio.Core.Data;
using ZenriLio.Messages;
using ZenriLio.Core.Mesh;
using ZenriLio.UI;
using Eto.Forms;

using Rhino;
using DocObjects = Rhino.DocObjects;
using Rhino.Commands;
using RhinoInput = Rhino.Input;
using Rhino.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZenriLio.Core;
using Microsoft.Extensions.Logging;
using OtlpTrace = OpenTelemetry.Trace;

namespace ZenriLio.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class CreateFenmetixElementCommand : Command
    {
        public override string EnglishName => "CreateFenmetixElement";

        /// <summary>
        /// Returns Failure when there is no project, the prompt's own result when selection is not
        /// Success, Cancel when no format is chosen, and Success after upload and association.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The command activity stays open until RunCommand returns, so it spans the finally
            // cleanup too.
            using var cmdActivity = Telemetry.StartCommand("create_element");

            // Check if project is selected
            if (!doc.HasProject())
            {
                ConsoleLog.Error("Error: No project selected for this document. Run SelectFenmetixProject first.");
                return Result.Failure;
            }

            var projectId = doc.GetProjectId();
            var projectName = doc.GetProjectName();

            ConsoleLog.Info($"Creating element in project: {projectName}");

            // Get objects from user selection
            Result getResult;
            DocObjects.ObjRef[]? selectedObjects;
            // ActivitySource.StartActivity returns null when nothing is listening, which is why
            // SetTag is called through ?.
            using (var selActivity = Telemetry.Source.StartActivity("select_objects", System.Diagnostics.ActivityKind.Internal))
            {
                // acceptNothing is false, so an empty pick cannot end the prompt as Success.
                getResult = RhinoInput.RhinoGet.GetMultipleObjects("Select objects to create Fenmetix element",
                    false, DocObjects.ObjectType.AnyObject, out selectedObjects);
                // The count is tagged even after a cancelled prompt, as 0 when selectedObjects is
                // null.
                selActivity?.SetTag("fenmetix.selected_count", selectedObjects?.Length ?? 0);
            }

            if (getResult != Result.Success)
                return getResult;

            if (selectedObjects == null || selectedObjects.Length == 0)
            {
                ConsoleLog.Error("No objects selected");
                return Result.Failure;
            }

            // Ask user for export format
            ExportFormat? format;
            using (var fmtActivity = Telemetry.Source.StartActivity("select_format", System.Diagnostics.ActivityKind.Internal))
            {
                // In scripted mode this returns Dat without showing a dialog.
                format = GetExportFormat(mode);
                fmtActivity?.SetTag("fenmetix.format", format?.ToString());
            }

            if (!format.HasValue)
            {
                ConsoleLog.Info("Export cancelled");
                return Result.Cancel;
            }

            ConsoleLog.Info($"Processing {selectedObjects.Length} selected objects for {format.Value} export...");

            string? tempFilePath = null;

            try
            {
                // The progress total counts only refs that resolve to an object; for example, 5
                // refs where one Object() returns null give a total of 4.
                var expectedCount = selectedObjects.Count(objRef => objRef.Object() != null);

                // The progress bar is disposed as soon as export returns, before the upload
                // starts.
                using (var progress = new StatusBarProgress(expectedCount, $"Exporting {expectedCount} object(s)", true))
                {
                    // Dat goes to ExportAsDat, and any other value (Glb) goes to ExportAsGlb.
                    tempFilePath = format.Value == ExportFormat.Dat
                        ? MeshExportUtility.ExportAsDat(doc, selectedObjects, progress)
                        : MeshExportUtility.ExportAsGlb(doc, selectedObjects, progress);
                }

                // A null or empty path counts as an export failure, and the finally block then has
                // nothing to delete.
                if (string.IsNullOrEmpty(tempFilePath))
                {
                    ConsoleLog.Error("Error: Failed to create export file");
                    return Result.Failure;
                }

                // Send to Fenmetix server
                ConsoleLog.Info("Uploading to Fenmetix server...");

                var filename = Path.GetFileName(tempFilePath);
                // The file type and content type both follow the format: Dat gives "dat" with
                // application/octet-stream, and Glb gives "glb" with model/gltf-binary.
                var fileType = format.Value == ExportFormat.Dat ? "dat" : "glb";
                var contentType = format.Value == ExportFormat.Dat
                    ? "application/octet-stream"
                    : "model/gltf-binary";

                // The upload runs on a thread-pool thread while the command thread blocks.
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so upload errors reach the catch block directly.
                var response = Task.Run(async () =>
                    await FenmetixCore.Singleton.HttpClient.SendMeshToServerV2FromFile(
                        tempFilePath, projectId, filename, contentType, fileType, null)
                ).GetAwaiter().GetResult();

                ConsoleLog.Info("✔ Upload completed successfully!");

                ConsoleLog.Debug($"Element ID: {response.ElementId}");

                // The server name wins when it is not blank; otherwise the trimmed file name is
                // used, and "Rhino model" only when that is blank too. For example, ElementName "
                // " with filename "abc.glb" yields "abc.glb".
                var elementName = !string.IsNullOrWhiteSpace(response.ElementName)
                    ? response.ElementName
                    : string.IsNullOrWhiteSpace(filename) ? "Rhino model" : filename.Trim();

                ConsoleLog.Info($"Element Name: {elementName}");

                // Metadata is stored only for a non-empty id, but the association loop below still
                // runs.
                if (!string.IsNullOrEmpty(response.ElementId))
                {
                    doc.SetElementMetadata(response.ElementId, elementName, format.Value);
                }

                // Store the element ID on the objects for future reference
                foreach (DocObjects.ObjRef objRef in selectedObjects)
                {
                    objRef.Object().AssociateWithElement(doc, response.ElementId);
                }

                ConsoleLog.Info($"✔ Associated {selectedObjects.Length} object(s) with element {response.ElementId}");

                return Result.Success;
            }
            catch (Exception ex)
            {
                // The exception is reported with the project id and not rethrown, so the caller
                // sees only Failure.
                Telemetry.ReportException(ex, "create_element", new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["projectId"] = projectId
                });
                return Result.Failure;
            }
            finally
            {
                // Runs on every exit from the try block, including the early Failure returns after
                // export.
                if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch (IOException cleanupEx)
                    {
                        // Only IOException is caught here, and a failed delete is logged without
                        // changing the command result.
                        ConsoleLog.Warning($"Warning: Could not delete temporary file: {cleanupEx.Message}");
                        Telemetry.Logger.LogWarning(cleanupEx, "Could not delete temporary file {path}", tempFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the dialog gives no format, which RunCommand treats as Cancel.
        /// </summary>
        private ExportFormat? GetExportFormat(RunMode mode)
        {
            if (mode == RunMode.Scripted)
            {
                return ExportFormat.Dat;
            }

            // The dialog is disposed once ShowModal returns.
            using var dialog = new ExportFormatDialog();
            
            return dialog.ShowModal(RhinoEtoApp.MainWindow);
        }
    }
}
