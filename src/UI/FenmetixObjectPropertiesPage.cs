/*
 * Object Properties page that shows the Fenmetix element associations of the current selection.
 * Rhino calls UpdatePage with the selected objects, and RenderContent replaces the single panel's
 * content with one of four views: a connect prompt, a no-selection notice, a create button, or a
 * list of the distinct elements the selected objects are associated with. Buttons run Rhino
 * commands or the element update helper. The Remove handler re-renders with the object list it
 * captured, so the page refreshes right after the change.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using ZenriLio.Core;
using ZenriLio.Core.Data;
using Size = Eto.Drawing.Size;

namespace ZenriLio.UI;

/// <summary>
/// Properties page for selected objects:
/// - Not signed in or no project: Help link + "Connect to an Fenmetix project using the Fenmetix panel."
/// - No selection: Help link + "No objects selected."
/// - Selection without Fenmetix elements: Help link + "Create Fenmetix Element" button only.
/// - Selection with elements: Help link + "Update" / "Update All" + one row per element (name + Remove with confirmation).
/// </summary>
[System.Runtime.InteropServices.Guid("65975cc3-8e25-443e-9503-b691209d0842")]
public class FenmetixObjectPropertiesPage : ObjectPropertiesPage
{
    /// <summary>
    /// Created lazily and reused. Each render only swaps its Content, so the control handed to
    /// Rhino stays the same instance.
    /// </summary>
    private Panel? _panel;

    public override string EnglishPageTitle => "Fenmetix";

    public override string PageIconEmbeddedResourceString => "ZenriLio.EmbeddedResources.fenmetix-icon.png";

    public override object PageControl
    {
        get
        {
            if (_panel == null)
            {
                // Rhino may ask for the control before any UpdatePage call. Rendering with no
                // objects fills the panel with either the connect prompt or the no-selection view.
                RenderContent(Array.Empty<RhinoObject>());
            }

            return _panel!;
        }
    }

    /// <summary>
    /// Always shown, so the page can offer the connect prompt or the create button even when no
    /// selected object has an element.
    /// </summary>
    public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e) => true;

    public override void UpdatePage(ObjectPropertiesPageEventArgs e)
    {
        RenderContent(e.Objects ?? Array.Empty<RhinoObject>());
    }

    private void RenderContent(IEnumerable<RhinoObject> objects)
    {
        _panel ??= new Panel();

        var doc = RhinoDoc.ActiveDoc;
        // The null check on doc here is what makes the later doc! uses in this method valid.
        bool notSignedInOrNoProject = !FenmetixCore.Singleton.Settings.IsSignedIn ||
            doc == null ||
            !doc.HasProject();

        if (notSignedInOrNoProject)
        {
            _panel.Content = new TableLayout
            {
                Padding = 8,
                Spacing = new Size(0, 12),
                Rows =
                {
                    new TableRow { Cells = { new TableCell(HelpLink.Create(), true) } },
                    new TableRow
                    {
                        Cells =
                        {
                            new TableCell(new Label
                            {
                                Text = "Connect to an Fenmetix project using the Fenmetix panel.",
                                TextAlignment = TextAlignment.Center,
                                Wrap = WrapMode.Word
                            })
                        }
                    },
                    new TableRow { ScaleHeight = true }
                }
            };
            return;
        }

        var objectList = objects?.ToList() ?? new List<RhinoObject>();
        if (objectList.Count == 0)
        {
            _panel.Content = new TableLayout
            {
                Padding = 8,
                Spacing = new Size(0, 12),
                Rows =
                {
                    new TableRow { Cells = { new TableCell(HelpLink.Create(), true) } },
                    new TableRow { Cells = { new TableCell(new Label { Text = "No objects selected." }) } },
                    new TableRow { ScaleHeight = true }
                }
            };
            return;
        }

        // Ids are gathered across all selected objects and deduplicated case-insensitively,
        // keeping the first spelling seen. They are then ordered by metadata name, falling back to
        // the id, with natural sort, so "Wall 2" comes before "Wall 10".
        var elementIds = objectList
            .SelectMany(obj => obj.GetAssociatedElementIds())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => doc!.GetElementMetadata(id)?.Name ?? id, NaturalSort.Extension.NaturalSortExtension.WithNaturalSort(StringComparison.OrdinalIgnoreCase))
            .ToList();
        _panel.Content = CreateSelectionView(doc!, objectList, elementIds);
    }

    private Control CreateSelectionView(
        RhinoDoc doc,
        List<RhinoObject> objectList,
        List<string> elementIds)
    {
        var layout = new TableLayout { Padding = 8, Spacing = new Size(0, 12) };
        layout.Rows.Add(new TableRow { Cells = { new TableCell(HelpLink.Create(), true) } });

        // No selected object carries an association, so only the create action is offered.
        if (elementIds.Count == 0)
        {
            var createButton = new Button
            {
                Text = "Create Fenmetix Element",
                MinimumSize = new Size(0, 44)
            };
            createButton.Click += (_, _) =>
            {
                using (Observability.Telemetry.StartButton("props_create_element"))
                {
                    RhinoApp.RunScript("CreateFenmetixElement", false);
                }
            };
            layout.Rows.Add(new TableRow { Cells = { new TableCell(createButton, true) } });
            layout.Rows.Add(new TableRow { ScaleHeight = true });
            return layout;
        }

        var updateAllButton = new Button
        {
            Text = elementIds.Count == 1 ? "Update" : "Update All",
            MinimumSize = new Size(0, 44)
        };
        updateAllButton.Click += (_, _) =>
        {
            using (Observability.Telemetry.StartButton("props_update_all"))
            {
                // elementIds is the list captured at render time. Each element is updated with all
                // objects in the document associated with it, not only the selected ones.
                foreach (var elementId in elementIds)
                {
                    var associatedObjects = Commands.FenmetixElementUpdateHelper.GetAssociatedObjectsForElement(doc, elementId);
                    Commands.FenmetixElementUpdateHelper.UpdateElement(doc, elementId, associatedObjects);
                }
            }
        };
        layout.Rows.Add(new TableRow { Cells = { new TableCell(updateAllButton, true) } });

        foreach (var elementId in elementIds)
        {
            var metadata = doc.GetElementMetadata(elementId);
            layout.Rows.Add(new TableRow
            {
                Cells = { new TableCell(CreateElementRow(doc, elementId, metadata, objectList), true) }
            });
        }

        layout.Rows.Add(new TableRow { ScaleHeight = true });
        return layout;
    }

    private Control CreateElementRow(
        RhinoDoc doc,
        string elementId,
        ElementMetadata? metadata,
        List<RhinoObject> objectList)
    {
        var nameLabel = new Label
        {
            Text = metadata?.Name ?? elementId,
            VerticalAlignment = VerticalAlignment.Center,
            Wrap = WrapMode.None
        };

        var removeButton = new DestructiveButton { Text = "Remove", Width = 65 };
        removeButton.Click += (_, _) =>
        {
            // metadata may be null when no metadata is stored for the id, in which case the id is
            // shown instead.
            if (!ConfirmationDialog.Confirm("Remove Fenmetix element", $"Remove association with \"{metadata?.Name ?? elementId}\"?", "Remove"))
                return;
            using (Observability.Telemetry.StartButton("props_element_remove"))
            {
                // Only the selected objects lose the association; other objects in the document
                // may still hold the element.
                foreach (var obj in objectList)
                    obj.DisassociateFromElement(elementId);
                var remainingObjects = Commands.FenmetixElementUpdateHelper.GetAssociatedObjectsForElement(doc, elementId);
                // Once no object references the element, its metadata is deleted. Otherwise the
                // element is updated from the objects that still hold it.
                if (remainingObjects.Count == 0)
                    doc.RemoveElementMetadata(elementId);
                else
                    Commands.FenmetixElementUpdateHelper.UpdateElement(doc, elementId, remainingObjects);
            }
            // Re-renders with the captured object list, which drops this row once the objects no
            // longer report the id.
            RenderContent(objectList);
        };

        // The stretching null item between the label and the button pushes Remove to the right
        // edge.
        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            VerticalContentAlignment = VerticalAlignment.Center,
            Spacing = 3,
            Items =
            {
                new StackLayoutItem(nameLabel),
                new StackLayoutItem(null, true),
                removeButton
            }
        };
    }
}
