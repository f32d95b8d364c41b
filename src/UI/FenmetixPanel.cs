/*
 * Dockable per-document panel showing one document's Fenmetix project connection and its elements;
 * the document is identified by its runtime serial number. RenderContent looks up the document and
 * its data on every call. It shows either a connect view or a project view with action buttons and
 * a naturally sorted element list. Every button handler runs a Rhino command or an update helper
 * and then re-renders. Other code can call Refresh to re-render the panel of a given document.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using ZenriLio.Commands;
using ZenriLio.Core;
using ZenriLio.Core.Data;
using Size = Eto.Drawing.Size;

namespace ZenriLio.UI;

/// <summary>
/// Fenmetix panel showing the connected project and its elements.
/// </summary>
[System.Runtime.InteropServices.Guid("bbf951e3-caf0-4978-a54e-1ba1ad2a78cc")]
public class FenmetixPanel : Panel, IPanel
{
    /// <summary>
    /// Holds a serial number rather than a RhinoDoc reference. The document is looked up on every
    /// render; if it is not found, the connect view is shown.
    /// </summary>
    private readonly uint _documentSerialNumber;

    public FenmetixPanel(uint documentSerialNumber)
    {
        _documentSerialNumber = documentSerialNumber;

        // Style so labels using it are left-aligned.
        Styles.Add<Label>("left-align", (Label l) => { l.TextAlignment = TextAlignment.Left; });

        RenderContent();
    }

    /// <summary>
    /// Refreshes the panel of the given document.
    /// </summary>
    public static void Refresh(RhinoDoc? doc)
    {
        if (doc == null) return;
        // GetPanel returns null when no panel exists for that document, and nothing happens.
        Panels.GetPanel<FenmetixPanel>(doc)?.RenderContent();
    }

    /// <summary>
    /// Taken from the Guid attribute on the class; the plug-in uses it to dock the panel next to
    /// Properties.
    /// </summary>
    public static Guid PanelId => typeof(FenmetixPanel).GUID;

    void IPanel.PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        // Rebuilds on every show, so data changed while the panel was hidden is reflected.
        RenderContent();
    }

    void IPanel.PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
    }

    void IPanel.PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
    }

    private void RenderContent()
    {
        var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
        var data = doc != null ? DocumentDataManager.GetDocumentData(doc) : null;
        // Not being signed in, having no document data, or having an empty project id each leads
        // to the connect view.
        bool notConnected = !FenmetixCore.Singleton.Settings.IsSignedIn ||
            data == null ||
            string.IsNullOrEmpty(data.ProjectId);
        if (notConnected)
        {
            Content = CreateNoProjectView();
        }
        else
        {
            Content = CreateProjectView(doc!, data!);
        }
    }

    private Control CreateNoProjectView()
    {
        var connectButton = new Button
        {
            Text = "Connect to Fenmetix project",
            MinimumSize = new Size(0, 44),
            Width = 220
        };
        connectButton.Click += (_, _) =>
        {
            using (Observability.Telemetry.StartButton("connect_project"))
            {
                RhinoApp.RunScript("SelectFenmetixProject", false);
            }
            // Re-renders after the command returns. If the command connected a project, the view
            // switches to the project view.
            RenderContent();
        };
        var helpAndButton = new StackLayout
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Items =
            {
                new StackLayoutItem(connectButton)
            }
        };
        return new TableLayout
        {
            Padding = 8,
            Spacing = new Size(0, 12),
            Rows =
            {
                new TableRow { Cells = { new TableCell(HelpLink.Create(), true) } },
                new TableRow { Cells = { new TableCell(helpAndButton, true) } },
                new TableRow { ScaleHeight = true }
            }
        };
    }

    private Control CreateProjectView(RhinoDoc doc, FenmetixDocumentData data)
    {
        var createButton = new Button
        {
            Text = "Create Fenmetix Element",
            MinimumSize = new Size(0, 44)
        };
        createButton.Click += (_, _) =>
        {
            using (Observability.Telemetry.StartButton("create_element"))
            {
                RhinoApp.RunScript("CreateFenmetixElement", false);
            }
            RenderContent();
        };

        var bulkCreateButton = new Button
        {
            Text = "Bulk Create Elements",
            MinimumSize = new Size(0, 44)
        };
        bulkCreateButton.Click += (_, _) =>
        {
            using (Observability.Telemetry.StartButton("bulk_create"))
            {
                RhinoApp.RunScript("BulkCreateFenmetixElements", false);
            }
            RenderContent();
        };

        var updateAllButton = new Button
        {
            Text = "Update All",
            MinimumSize = new Size(0, 44)
        };
        updateAllButton.Click += (_, _) =>
        {
            using (Observability.Telemetry.StartButton("update_all"))
            {
                RhinoApp.RunScript("UpdateAllFenmetixElements", false);
            }
            RenderContent();
        };

        var changeLink = new DestructiveButton { Text = "Select a different Fenmetix project" };
        changeLink.Click += (_, _) =>
        {
            // Cancelling leaves the current project untouched and skips both the command and the
            // re-render.
            if (!ConfirmationDialog.Confirm("Switch Fenmetix project",
                    "Connecting to a different Fenmetix project will unlink from the current connected project. Are you sure?",
                    "Continue"))
                return;
            using (Observability.Telemetry.StartButton("switch_project"))
            {
                RhinoApp.RunScript("SelectFenmetixProject", false);
            }
            RenderContent();
        };
        var controlBar = new TableLayout { Spacing = new Size(0, 12) };
        controlBar.Rows.Add(new TableRow { Cells = { new TableCell(changeLink, true) } });
        controlBar.Rows.Add(new TableRow { Cells = { new TableCell(createButton, true) } });
        controlBar.Rows.Add(new TableRow { Cells = { new TableCell(bulkCreateButton, true) } });
        controlBar.Rows.Add(new TableRow { Cells = { new TableCell(updateAllButton, true) } });

        var list = new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Spacing = 12
        };
        // Elements are ordered by Name using a natural, case-insensitive sort, falling back to the
        // key when Name is null, so "Beam 2" precedes "Beam 10".
        foreach (var kv in data.Elements.OrderBy(p => p.Value.Name ?? p.Key, NaturalSort.Extension.NaturalSortExtension.WithNaturalSort(StringComparison.OrdinalIgnoreCase)))
        {
            list.Items.Add(CreateElementRow(doc, kv.Key, kv.Value));
        }

        // The trailing stretch item keeps the rows packed at the top of the scroll area.
        list.Items.Add(new StackLayoutItem(null, true));

        // ExpandContentWidth lets each row span the panel width, so the Update and Remove buttons
        // line up on the right.
        var scroll = new Scrollable { Content = list, Border = BorderType.None, ExpandContentWidth = true, ExpandContentHeight = true };
        return new TableLayout
        {
            Padding = 8,
            Spacing = new Size(0, 12),
            Rows =
            {
                new TableRow { Cells = { new TableCell(HelpLink.Create(), true) } },
                new TableRow { Cells = { new TableCell(controlBar, true) } },
                new TableRow { Cells = { new TableCell(scroll, true) }, ScaleHeight = true }
            }
        };
    }

    private Control CreateElementRow(RhinoDoc doc, string elementId, ElementMetadata metadata)
    {
        var nameLabel = new Label
        {
            Text = metadata.Name ?? string.Empty,
            Style = "left-align",
            VerticalAlignment = VerticalAlignment.Center,
            Wrap = WrapMode.Word
        };
        var updateButton = new Button { Text = "Update", Width = 65 };
        updateButton.Click += (_, _) =>
        {
            using (Observability.Telemetry.StartButton("element_update"))
            {
                // The update uses every object in the document associated with the element,
                // regardless of selection.
                var associatedObjects = Commands.FenmetixElementUpdateHelper.GetAssociatedObjectsForElement(doc, elementId);
                Commands.FenmetixElementUpdateHelper.UpdateElement(doc, elementId, associatedObjects);
            }
            RenderContent();
        };

        var removeButton = new DestructiveButton { Text = "Remove", Width = 65 };
        removeButton.Click += (_, _) =>
        {
            if (!ConfirmationDialog.Confirm("Remove Fenmetix element", $"Remove association with \"{metadata.Name ?? elementId}\"?", "Remove"))
                return;
            using (Observability.Telemetry.StartButton("element_remove"))
            {
                // Unlike Remove on the properties page, this clears the element's associations
                // across the whole document. The metadata is then deleted unconditionally.
                Commands.FenmetixElementUpdateHelper.ClearAssociationsForElement(doc, elementId);
                doc.RemoveElementMetadata(elementId);
            }
            RenderContent();
        };

        // The name item expands, which pushes both buttons to the right edge.
        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            VerticalContentAlignment = VerticalAlignment.Center,
            Spacing = 3,
            Items =
            {
                new StackLayoutItem(nameLabel, true),
                updateButton,
                removeButton
            }
        };
    }
}
