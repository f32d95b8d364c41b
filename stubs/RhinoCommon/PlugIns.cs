// Stand-in for RhinoCommon's Rhino.PlugIns: the plug-in base class the host loads.
using Rhino.FileIO;
using Rhino.UI;

namespace Rhino.PlugIns;

public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

public abstract class PlugIn
{
    private PersistentSettings? _settings;

    public Guid Id { get; internal set; }
    /// <summary>
    /// Settings here are a JSON file named after the plug-in id, read on first use; Rhino keeps
    /// plug-in settings in its own XML settings files.
    /// </summary>
    public PersistentSettings Settings => _settings ??= new PersistentSettings($"{Id}.json");
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    public static PlugIn? Find(Guid pluginId) => RhinoApp.PlugIns.Find(p => p.Id == pluginId);

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown() { }

    protected virtual void ObjectPropertiesPages(ObjectPropertiesPageCollection collection) { }

    protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;

    protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }

    protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

    internal LoadReturnCode CallOnLoad(ref string errorMessage) => OnLoad(ref errorMessage);

    internal void CallOnShutdown() => OnShutdown();

    internal void CallObjectPropertiesPages(ObjectPropertiesPageCollection collection) => ObjectPropertiesPages(collection);

    internal bool CallShouldWriteDocument(FileWriteOptions options) => ShouldCallWriteDocument(options);

    internal void CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WriteDocument(doc, archive, options);

    internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
}
