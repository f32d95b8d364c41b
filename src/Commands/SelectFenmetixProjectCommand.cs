/*
 * Shows the project selection dialog modally over the main window, then calls Cleanup before
 * Dispose on it. The command returns Success whatever the dialog outcome.
 */
using ZenriLio.Observability;
using ZenriLio.UI;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace ZenriLio.Commands
{
    public class SelectFenmetixProjectCommand : Command
    {
        public override string EnglishName => "SelectFenmetixProject";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using var cmdActivity = Telemetry.StartCommand("project_select");

            var dialog = new SelectFenmetixProjectDialog();
            dialog.ShowModal(RhinoEtoApp.MainWindow);

            dialog.Cleanup();
            dialog.Dispose();

            return Result.Success;
        }
    }
}
