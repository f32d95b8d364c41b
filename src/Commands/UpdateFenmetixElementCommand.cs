/*
 * Re-sends one existing element using the objects currently associated with it. It checks the
 * project, prompts for an element id, gathers the associated objects and passes them to
 * UpdateElement. That call's boolean result becomes Success or Failure.
 */
using ZenriLio.Observability;
using Rhino;
using Rhino.Commands;

namespace ZenriLio.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class UpdateFenmetixElementCommand : Command
    {
        public override string EnglishName => "UpdateFenmetixElement";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using var cmdActivity = Telemetry.StartCommand("update_element");

            if (!FenmetixElementUpdateHelper.EnsureProjectSelected(doc))
                return Result.Failure;

            var elementId = FenmetixElementUpdateHelper.PromptForExistingElementId(doc);
            if (string.IsNullOrWhiteSpace(elementId))
            {
                ConsoleLog.Error("No valid element id was provided.");
                return Result.Failure;
            }

            var associatedObjects = FenmetixElementUpdateHelper.GetAssociatedObjectsForElement(doc, elementId);
            // Having no associated objects is logged as an error but returns Nothing, not Failure.
            if (associatedObjects.Count == 0)
            {
                ConsoleLog.Error($"No objects associated with element {elementId}.");
                return Result.Nothing;
            }

            return FenmetixElementUpdateHelper.UpdateElement(doc, elementId, associatedObjects)
                ? Result.Success
                : Result.Failure;
        }
    }
}
