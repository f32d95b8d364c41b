/*
 * Rhino command that strips Fenmetix element data from every object in the document, prints how
 * many objects were cleared, then refreshes the panel so it shows the change.
 */
using ZenriLio.Observability;
using ZenriLio.UI;
using Rhino;
using Rhino.Commands;

namespace ZenriLio.Commands;

[CommandStyle(Style.ScriptRunner)]
public class ClearAllFenmetixElementAssociationsCommand : Command
{
    public override string EnglishName => "ClearAllFenmetixElementAssociations";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        using var _ = Telemetry.StartCommand("clear_associations");
        var cleared = FenmetixElementUpdateHelper.ClearAllFenmetixData(doc);
        ConsoleLog.Info($"✔ Cleared associations for {cleared} object(s).");
        FenmetixPanel.Refresh(doc);

        return Result.Success;
    }
}
