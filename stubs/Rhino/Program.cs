// Stand-in for the Rhino application: loads the plug-in, opens the model given as argument, and feeds the lines
// typed on standard input to the command line; after each line it prints the shown panels and pages as text.
using Eto.Forms;
using Rhino;
using Rhino.UI;

var app = Application.Instance;
RhinoApp.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "ZenriLio.dll"));
if (args.Length > 0) RhinoDoc.Open(args[0], out _);
else RhinoDoc.New();
RhinoApp.RaiseInitialized();

// Typed lines are echoed unless a person types them at a terminal, who gets a prompt instead.
var interactive = !Console.IsInputRedirected;
var promptDue = interactive;
RhinoApp.EchoInput = !interactive;
RhinoApp.LineDone = () =>
{
    Console.Out.Write(Panels.Describe(RhinoDoc.ActiveDoc));
    promptDue = interactive;
};
Console.Out.Write(Panels.Describe(RhinoDoc.ActiveDoc));

app.InputEnded = false;
new Thread(() =>
{
    while (Console.In.ReadLine() is { } line) RhinoApp.SendKeystrokes(line, true);
    app.InputEnded = true;
}) { IsBackground = true }.Start();

bool ended;
do
{
    ended = app.InputEnded;
    if (promptDue)
    {
        Console.Out.Write("Command: ");
        promptDue = false;
    }
    RhinoApp.ProcessInput();
    app.RunIteration();
    Thread.Sleep(10);
} while (!ended);

if (interactive) Console.Out.WriteLine();
RhinoApp.Shutdown();
return 0;
