// Stand-in for RhinoCommon's Rhino.UI.Controls.RhinoLayout: panel colour styling has no visible effect here.
using Eto.Forms;

namespace Rhino.UI.Controls;

public static class RhinoLayout
{
    [Flags]
    public enum DisablePanelColorStylingProperty { BackgroundColor = 1, TextColor = 2, All = 3 }

    public static void DisablePanelColorStyling(Control control, DisablePanelColorStylingProperty properties) { }
}
