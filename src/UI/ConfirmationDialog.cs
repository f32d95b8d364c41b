using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace ZenriLio.UI;

// Confirmation gate for destructive or otherwise consequential operations.
public sealed class ConfirmationDialog : Dialog<bool>
{
    public ConfirmationDialog(string title, string message, string confirmText = "Remove")
    {
        Title = title;
        ClientSize = new Size(380, 140);
        Resizable = false;

        var cancel = new Button { Text = "Cancel", Width = 96 };
        cancel.Click += (_, _) => Close(false);

        var confirm = new DestructiveButton { Text = confirmText, Width = 96 };
        confirm.Click += (_, _) => Close(true);

        AbortButton = cancel;
        // Enter triggers Cancel rather than the destructive button, so a stray keypress never
        // confirms.
        DefaultButton = cancel;

        // Escape also resolves to false, like AbortButton, so every keyboard dismissal returns
        // false.
        KeyDown += (_, e) =>
        {
            if (e.Key == Keys.Escape) Close(false);
        };

        var layout = new TableLayout
        {
            Padding = new Padding(20),
            Spacing = new Size(0, 16),
        };

        layout.Rows.Add(new TableRow(new Label { Text = message, Wrap = WrapMode.Word }));
        // Spring row pushes the button row to the dialog's bottom edge,
        // matching the export-format dialog's layout.
        layout.Rows.Add(new TableRow { ScaleHeight = true });
        layout.Rows.Add(new TableRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Items = { new StackLayoutItem(null, true), cancel, confirm },
        }));

        Content = layout;
    }

    /// <summary>
    /// Blocks until dismissed and returns true only when the confirm button was clicked. Closing
    /// from the window frame leaves the result at default(bool), false.
    /// </summary>
    public static bool Confirm(string title, string message, string confirmText = "Remove")
    {
        return new ConfirmationDialog(title, message, confirmText).ShowModal(RhinoEtoApp.MainWindow);
    }
}

// Red filled confirm button. Used for actions whose primary intent is
// destructive: delete bindings, delete library mappings, etc.
//
// Opts out of the Rhino-themed panel color styling so the button uses
// plain Eto rendering, then sets a red background and white text.
public sealed class DestructiveButton : Button
{
    public DestructiveButton()
    {
        // Bypass the themed backdrop and text color so the
        // BackgroundColor / TextColor overrides below take effect.
        Rhino.UI.Controls.RhinoLayout.DisablePanelColorStyling(
            this,
            Rhino.UI.Controls.RhinoLayout.DisablePanelColorStylingProperty.All);
        BackgroundColor = Color.FromArgb(239, 68, 68);
        TextColor = Colors.White;
    }
}
