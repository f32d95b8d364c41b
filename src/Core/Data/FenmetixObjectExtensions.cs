/*
 * Stores on each Rhino object, as user data, the set of element ids it is linked to. Null-tolerant
 * extension methods add, remove, query and clear those links, and look up each linked element's
 * metadata through the document. The id set compares case-insensitively, is copied when the
 * object's attributes are duplicated, and is saved as a one-entry ArchivableDictionary only when
 * it is non-empty. An id can only be associated after its metadata exists in the document, and
 * metadata lookups skip ids whose metadata is missing.
 */
using System.Runtime.InteropServices;
using ZenriLio.Observability;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;

namespace ZenriLio.Core.Data;

// --- Element association on Rhino objects ---

[Guid("931a59fe-82dc-48e4-899b-0003858de6c0")]
public class FenmetixElementAssociations : UserData
{
    public override string Description => "Fenmetix elements which are associated with this object";

    public IReadOnlyCollection<string> ElementIds => _elementIds;

    /// <summary>
    /// Empty sets are not saved, so an object whose ids were all removed or cleared loses this user
    /// data on the next save.
    /// </summary>
    public override bool ShouldWrite => _elementIds.Count > 0;

    public bool AddElementId(string? elementId)
    {
        if (string.IsNullOrEmpty(elementId))
            return false;

        // Returns false for a duplicate, including one that differs only in letter case, e.g.
        // adding "AB" after "ab".
        return _elementIds.Add(elementId);
    }

    public bool RemoveElementId(string? elementId)
    {
        if (string.IsNullOrEmpty(elementId))
            return false;

        return _elementIds.Remove(elementId);
    }

    public bool HasElementId(string? elementId)
    {
        return _elementIds.Contains(elementId!);
    }

    public void ClearAllElementIds()
    {
        _elementIds.Clear();
    }

    protected override void OnDuplicate(UserData source)
    {
        if (source is not FenmetixElementAssociations sourceAssociations)
            return;

        // Builds a new set with the same comparer, so the duplicate and its source do not share
        // one mutable set.
        _elementIds = new HashSet<string>(sourceAssociations._elementIds, StringComparer.OrdinalIgnoreCase);
    }

    protected override bool Write(BinaryArchiveWriter archive)
    {
        // Read expects this same "ElementIds" key inside the dictionary.
        var dict = new ArchivableDictionary(1, nameof(FenmetixElementAssociations));
        dict.Set("ElementIds", _elementIds);
        archive.WriteDictionary(dict);
        return true;
    }

    protected override bool Read(BinaryArchiveReader archive)
    {
        var dict = archive.ReadDictionary();
        if (dict == null)
            return false;

        // A missing key or a value of another type gives an empty set instead of a failed read;
        // only a missing dictionary makes Read return false.
        if (dict.TryGetValue("ElementIds", out var value) && value is IEnumerable<string> elementIds)
        {
            _elementIds = new HashSet<string>(elementIds, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            _elementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// Every path that replaces this set keeps the ordinal ignore-case comparer.
    /// </summary>
    private HashSet<string> _elementIds = new(StringComparer.OrdinalIgnoreCase);
}

public static class FenmetixObjectExtensions
{
    public static FenmetixElementAssociations? GetOrCreateElementAssociations(this RhinoObject? rhinoObject)
    {
        if (rhinoObject == null)
            return null;

        // The existing instance is found by type and reused; a new one is attached only when none
        // is found.
        var associations = rhinoObject.Attributes.UserData.Find(typeof(FenmetixElementAssociations)) as FenmetixElementAssociations;
        if (associations == null)
        {
            associations = new FenmetixElementAssociations();
            rhinoObject.Attributes.UserData.Add(associations);
        }

        return associations;
    }

    public static FenmetixElementAssociations? GetElementAssociations(this RhinoObject? rhinoObject)
    {
        return rhinoObject?.Attributes.UserData.Find(typeof(FenmetixElementAssociations)) as FenmetixElementAssociations;
    }

    public static bool HasElementAssociations(this RhinoObject? rhinoObject)
    {
        var associations = rhinoObject.GetElementAssociations();
        // True only when the user data exists and holds at least one id, so a set that was
        // attached and then emptied counts as no association.
        return associations?.ElementIds.Any() == true;
    }

    public static bool AssociateWithElement(this RhinoObject? rhinoObject, RhinoDoc doc, string? elementId)
    {
        if (rhinoObject == null || string.IsNullOrEmpty(elementId))
            return false;

        // Check if element metadata exists in document
        var metadata = doc.GetElementMetadata(elementId);
        // When the metadata is missing, the id is not stored on the object and a warning is
        // logged.
        if (metadata == null)
        {
            ConsoleLog.Warning("Warning: Element " + elementId + " metadata not found in document. Add metadata first.");
            return false;
        }

        var associations = rhinoObject.GetOrCreateElementAssociations();
        // The method returns true even if the id was already present, because the result of
        // AddElementId is ignored.
        associations?.AddElementId(elementId);

        return true;
    }

    public static bool DisassociateFromElement(this RhinoObject? rhinoObject, string? elementId)
    {
        if (rhinoObject == null || string.IsNullOrEmpty(elementId))
            return false;

        var associations = rhinoObject.GetElementAssociations();
        // False when the object has no user data or does not hold the id.
        return associations?.RemoveElementId(elementId) == true;
    }

    public static bool IsAssociatedWithElement(this RhinoObject? rhinoObject, string? elementId)
    {
        if (rhinoObject == null || string.IsNullOrEmpty(elementId))
            return false;

        var associations = rhinoObject.GetElementAssociations();
        return associations?.HasElementId(elementId) == true;
    }

    public static IEnumerable<string> GetAssociatedElementIds(this RhinoObject? rhinoObject)
    {
        if (rhinoObject == null)
            return [];

        var associations = rhinoObject.GetElementAssociations();
        // Returns the stored set itself through its read-only interface, not a copy.
        return associations?.ElementIds ?? [];
    }

    public static void ClearAllAssociations(this RhinoObject? rhinoObject)
    {
        if (rhinoObject == null)
            return;

        var associations = rhinoObject.GetElementAssociations();
        // Empties the set but leaves the user data attached, and ShouldWrite then keeps it out of
        // the saved file.
        associations?.ClearAllElementIds();
    }

    /// <summary>
    /// Yields metadata only for ids this object holds; an element with metadata in the document but
    /// no link to this object gives null.
    /// </summary>
    public static ElementMetadata? GetElementMetadata(this RhinoObject? rhinoObject, RhinoDoc doc, string? elementId)
    {
        if (rhinoObject == null || doc == null || string.IsNullOrEmpty(elementId))
            return null;

        // Check if the object is associated with the element
        if (!rhinoObject.IsAssociatedWithElement(elementId))
            return null;

        // Return the metadata from the document
        return doc.GetElementMetadata(elementId);
    }

    /// <summary>
    /// Ids whose metadata is missing from the document are skipped, so the result can be shorter
    /// than GetAssociatedElementIds.
    /// </summary>
    public static IEnumerable<(string ElementId, ElementMetadata Metadata)> GetAllElementsWithMetadata(
        this RhinoObject? rhinoObject,
        RhinoDoc doc
    )
    {
        if (rhinoObject == null || doc == null)
            return [];

        var associatedIds = rhinoObject.GetAssociatedElementIds();
        var results = new List<(string, ElementMetadata)>();

        foreach (var elementId in associatedIds)
        {
            var metadata = doc.GetElementMetadata(elementId);
            if (metadata != null)
            {
                results.Add((elementId, metadata));
            }
        }

        return results;
    }
}
