/*
 * Rhino plug-in, loaded at startup, that starts telemetry and registers the per-document Fenmetix
 * panel and the object properties page. It also stores each document's Fenmetix data inside the
 * .3dm file. On first launch it waits for Rhino to finish initializing, docks the panel beside the
 * object Properties panel, and sets a settings flag so this happens only once. WriteDocument
 * writes chunk version 1.0 before the data, and ReadDocument reads data only when the major
 * version is 1, so the two must change together.
 */
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;

namespace ZenriLio;

public class FenmetixPlugin : PlugIn
{
    public FenmetixPlugin()
    {
        // Set in the constructor so the static Instance is available as soon as Rhino creates the
        // plug-in, before OnLoad runs.
        Instance = this;
    }

    public static FenmetixPlugin Instance { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        try
        {
            Observability.Setup.Initialize();
        }
        catch (Exception)
        {
            // Telemetry must never block plugin load.
        }

        Panels.RegisterPanel(this, typeof(UI.FenmetixPanel), "Fenmetix", typeof(FenmetixPlugin).Assembly,
            "ZenriLio.EmbeddedResources.fenmetix-icon.png", PanelType.PerDoc);
        Core.Data.ElementAssociationGuard.Enable();

        // Dock an instance of the panel alongside the default Properties/Layers
        // panels on first launch. Deferred until Rhino is running so the
        // Properties panel guid and dock bar are valid.
        if (!Settings.GetBool(Core.FenmetixSettings.PanelPinnedOnceKey, false))
        {
            Rhino.RhinoApp.Initialized += OnRhinoInitialized;
        }

        return LoadReturnCode.Success;
    }

    private void OnRhinoInitialized(object sender, EventArgs e)
    {
        // Unsubscribes first so the handler runs at most once per session.
        Rhino.RhinoApp.Initialized -= OnRhinoInitialized;

        // The flag is checked again here because OnLoad registered this handler based on its value
        // at load time.
        if (Settings.GetBool(Core.FenmetixSettings.PanelPinnedOnceKey, false))
        {
            return;
        }

        Guid propertiesPanelId = Panels.PanelDockBar(PanelIds.ObjectProperties);
        // Guid.Empty means no dock bar holds the Properties panel, so the panel is not opened. The
        // flag is still set below, so no later launch tries again.
        if (propertiesPanelId != Guid.Empty)
        {
            Panels.OpenPanel(propertiesPanelId, UI.FenmetixPanel.PanelId, true);
        }

        Settings.SetBool(Core.FenmetixSettings.PanelPinnedOnceKey, true);
    }

    protected override void OnShutdown()
    {
        Observability.Setup.Shutdown();
        base.OnShutdown();
    }

    protected override void ObjectPropertiesPages(ObjectPropertiesPageCollection collection)
    {
        collection.Add(new UI.FenmetixObjectPropertiesPage());
    }

    protected override bool ShouldCallWriteDocument(FileWriteOptions options)
    {
        var data = Core.Data.DocumentDataManager.GetDocumentData(options.RhinoDoc);
        // Writing is skipped when there is no data, or when the data has neither a project id nor
        // any elements, so files without Fenmetix content carry no plug-in chunk.
        return data != null && (!string.IsNullOrEmpty(data.ProjectId) || data.Elements.Count > 0);
    }

    protected override void WriteDocument(Rhino.RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
    {
        var data = Core.Data.DocumentDataManager.GetDocumentData(doc);
        if (data != null)
        {
            archive.Write3dmChunkVersion(1, 0);
            data.Write(archive);
        }
    }

    protected override void ReadDocument(Rhino.RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
    {
        archive.Read3dmChunkVersion(out var major, out _);
        if (major == 1)
        {
            var data = new Core.Data.FenmetixDocumentData();
            // Data read while importing or merging (OpenMode false) is discarded, so only opening
            // a file replaces the document's Fenmetix data.
            if (data.Read(archive) && options.OpenMode)
            {
                Core.Data.DocumentDataManager.SetDocumentData(doc.RuntimeSerialNumber, data);
            }
        }
    }
}
