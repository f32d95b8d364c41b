using Rhino;
using Rhino.DocObjects;

namespace ZenriLio.Core.Data;

// Clears element associations on objects that get merged in from another document
// (Rhino's "Import/Merge", which raises AddRhinoObject) or created by a copying
// transform (which raises AddRhinoObject after BeforeTransformObjects).
// Those objects may carry UserData copied from the source document, but
// the element ids they reference don't exist in the target document's
// DocumentData, so keeping the association would leave a dangling, unverifiable
// link to the import-session / original element.
internal static class ElementAssociationGuard
{
    /// <summary>
    /// These counters are static and shared by every open document, and the handlers are never
    /// unsubscribed.
    /// </summary>
    private static bool _enabled;
    private static int _mergeDepth;
    private static int _pendingCopyTransformAdds;

    public static void Enable()
    {
        // Subscribing twice would run each handler twice per event and count every merge and copy
        // twice.
        if (_enabled)
            return;

        _enabled = true;
        RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
        RhinoDoc.EndOpenDocument += OnEndOpenDocument;
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
        RhinoDoc.AddRhinoObject += OnAddRhinoObject;
    }

    private static void OnBeginOpenDocument(object? sender, DocumentOpenEventArgs e)
    {
        if (e.Merge)
            _mergeDepth++;
    }

    private static void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
    {
        // Decrements only while positive, so an End without a matching Begin cannot push the depth
        // below zero.
        if (e.Merge && _mergeDepth > 0)
            _mergeDepth--;
    }

    // Fires before a copy transform runs. Counting against the pending AddRhinoObject
    // events lets the matching object come through with its source association cleared.
    private static void OnBeforeTransformObjects(object? sender, RhinoTransformObjectsEventArgs e)
    {
        if (!e.ObjectsWillBeCopied)
            return;

        _pendingCopyTransformAdds += e.ObjectCount;
    }

    private static void OnAddRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        // Each add takes one pending count, in arrival order. For example, copying 3 objects lets
        // the next 3 additions through as copies, whichever objects they are.
        var isCopyTransformAdd = _pendingCopyTransformAdds > 0;
        if (isCopyTransformAdd)
            _pendingCopyTransformAdds--;

        if (_mergeDepth == 0 && !isCopyTransformAdd)
            return;

        // This object was just merged in or copied by a transform.
        var rhinoObject = e.TheObject;
        // A null object still uses up its pending count.
        if (rhinoObject == null)
            return;

        if (!rhinoObject.HasElementAssociations())
            return;

        rhinoObject.ClearAllAssociations();
    }
}
