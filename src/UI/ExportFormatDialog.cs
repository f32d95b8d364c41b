/*
 * Presents a fixed-size modal dialog that asks how an element will be used and closes with the
 * matching ExportFormat. Create returns Dat when Splittable is checked and Glb when Reference-only
 * is checked, while Cancel returns null. Each choice sits above a gray label that explains it.
 */
using ZenriLio.Core.Data;
using Eto.Drawing;
using Eto.Forms;

namespace ZenriLio.UI;

// Modal dialog shown at Create Fenmetix Element Mesh time. Returns the
// user's chosen ExportFormat, or null when cancelled.
// Fixed size and non-resizable.
public sealed class ExportFormatDialog : Dialog<ExportFormat?>
{
    public ExportFormatDialog()
    {
        Title = "Create Fenmetix Element";
        ClientSize = new Size(480, 280);
        Resizable = false;

        var splittableRadio = new RadioButton { Text = "Splittable", Checked = true };
        // Passing splittableRadio as the controller puts both buttons in one group, so selecting
        // one clears the other, and Splittable starts selected.
        var referenceRadio = new RadioButton(splittableRadio) { Text = "Reference-only" };

        var createButton = new Button((_, _) =>
        {
            // Checked is a nullable bool, so comparing it to true counts a null state as
            // unchecked, which yields Glb.
            Close(splittableRadio.Checked == true ? ExportFormat.Dat : ExportFormat.Glb);
        })
        {
            Text = "Create",
        };
        // Making Create the default button lets Enter confirm whichever option is currently
        // selected.
        DefaultButton = createButton;

        var layout = new TableLayout
        {
            Padding = new Padding(20),
            Spacing = new Size(0, 12),
        };

        layout.Rows.Add(new TableRow(new Label
        {
            Text = "Select how this element will be used in Fenmetix:",
            Font = new Font(Eto.Drawing.SystemFont.Default, 13f),
            TextAlignment = TextAlignment.Left,
        }));

        layout.Rows.Add(new TableRow(new TableLayout
        {
            Spacing = new Size(0, 8),
            Rows =
            {
                new TableRow(new TableCell(splittableRadio)),
                new TableRow(new Label
                {
                    Text = "Imported as a single mesh that can be converted into a building and split into floors in Fenmetix.",
                    TextColor = Colors.Gray,
                    Wrap = WrapMode.Word,
                    TextAlignment = TextAlignment.Left,
                }),
                new TableRow(referenceRadio),
                new TableRow(new Label
                {
                    Text = "Imported as a colored reference mesh. Cannot be converted into a building or split into floors.",
                    TextColor = Colors.Gray,
                    Wrap = WrapMode.Word,
                    TextAlignment = TextAlignment.Left,
                }),
            },
        }));

        // Spring row pushes the button row to the dialog's bottom edge.
        // Without it the layout distributes leftover vertical space among
        // the radio rows, leaving a gap under them.
        layout.Rows.Add(new TableRow { ScaleHeight = true });

        // The leading expanding item takes up the spare width, which pushes Cancel and Create to
        // the right edge.
        layout.Rows.Add(new TableRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Items =
            {
                new StackLayoutItem(null, expand: true),
                new Button((_, _) => { Close(null); }) { Text = "Cancel" },
                createButton,
            },
        }));

        Content = layout;
    }
}
