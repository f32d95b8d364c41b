/*
 * Pushes every element that has associated objects in the document. After the project check, it
 * builds a map from elements to their objects and hands the whole map to UpdateElements. An empty
 * map returns Nothing rather than Failure, so no update is attempted.
 */
using ZenriLio.Observability;
using Rhino;
using Rhino.Commands;

namespace ZenriLio.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class UpdateAllFenmetixElementsCommand : Command
    {
        public override string EnglishName => "UpdateAllFenmetixElements";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using var cmdActivity = Telemetry.StartCommand("update_all");

            if (!FenmetixElementUpdateHelper.EnsureProjectSelected(doc))
                return Result.Failure;

            var elementMap = FenmetixElementUpdateHelper.BuildElementObjectMap(doc);
            if (elementMap.Count == 0)
            {
                ConsoleLog.Info("No element associations found in this document.");
                return Result.Nothing;
            }

            return FenmetixElementUpdateHelper.UpdateElements(doc, elementMap)
                ? Result.Success
                : Result.Failure;
        }
    }
}
