/*
 * Replaces the set of objects tied to an existing element, then pushes that set to the server.
 * After the project check and the element id prompt, it requires stored element metadata, lets the
 * user pick objects, clears every existing association for the id, and associates each picked
 * object that still resolves. It then calls UpdateElement with those objects. Clearing happens
 * only after a successful, non-empty pick, so cancelling leaves the old associations intact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenriLio.Core.Data;
using ZenriLio.Observability;
using DocObjects = Rhino.DocObjects;
using Rhino;
using Rhino.Commands;
using RhinoInput = Rhino.Input;

namespace ZenriLio.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class SetFenmetixElementAssociationsCommand : Command
    {
        public override string EnglishName => "SetFenmetixElementAssociations";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using var cmdActivity = Telemetry.StartCommand("set_associations");

            if (!FenmetixElementUpdateHelper.EnsureProjectSelected(doc))
                return Result.Failure;

            var elementId = FenmetixElementUpdateHelper.PromptForExistingElementId(doc);
            if (string.IsNullOrWhiteSpace(elementId))
            {
                ConsoleLog.Error("No valid element id was provided.");
                return Result.Failure;
            }

            // An id with no metadata stored on the document is rejected before any object prompt.
            if (doc.GetElementMetadata(elementId) == null)
            {
                ConsoleLog.Error($"Element metadata not found for {elementId}.");
                return Result.Failure;
            }

            Result getResult = RhinoInput.RhinoGet.GetMultipleObjects(
                "Select objects to associate with element",
                false,
                DocObjects.ObjectType.AnyObject,
                out DocObjects.ObjRef[]? selectedObjects);

            if (getResult != Result.Success)
                return getResult;

            if (selectedObjects == null || selectedObjects.Length == 0)
            {
                ConsoleLog.Error("No objects selected.");
                return Result.Failure;
            }

            // The helper's count is only logged and does not affect the result.
            int cleared = FenmetixElementUpdateHelper.ClearAssociationsForElement(doc, elementId);
            ConsoleLog.Info($"Cleared {cleared} existing association(s) for {elementId}.");

            foreach (DocObjects.ObjRef o in selectedObjects)
            {
                DocObjects.RhinoObject? target = o.Object();
                if (target == null)
                    continue;

                target.AssociateWithElement(doc, elementId);
            }

            // The logged count includes every selected ref, even any skipped because Object() was
            // null.
            ConsoleLog.Info($"✔ Associated {selectedObjects.Length} object(s) with element {elementId}.");

            // The query is deferred, so Object() is evaluated again when UpdateElement enumerates
            // it, and null entries are filtered out at that point.
            IEnumerable<DocObjects.RhinoObject> associatedObjects = selectedObjects
                .Select(objRef => objRef.Object())
                .Where(obj => obj != null);

            return FenmetixElementUpdateHelper.UpdateElement(doc, elementId, associatedObjects)
                ? Result.Success
                : Result.Failure;
        }
    }
}
