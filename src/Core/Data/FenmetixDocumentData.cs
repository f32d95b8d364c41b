using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace ZenriLio.Core.Data;

public class ElementMetadata
{
    public ElementMetadata(string name, ExportFormat format)
    {
        Name = name;
        Format = format;
    }

    // Default constructor for deserialization
    public ElementMetadata()
        : this(string.Empty, ExportFormat.Dat) { }

    public string Name { get; set; }
    public ExportFormat Format { get; set; }
}

public class FenmetixDocumentData
{
    public string ProjectId { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// Ids are case-insensitive, the same as FenmetixElementAssociations, so "ABC" and "abc" name
    /// one element.
    /// </summary>
    public Dictionary<string, ElementMetadata> Elements { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public bool Write(BinaryArchiveWriter archive)
    {
        // Read does not check this version number.
        var dict = new ArchivableDictionary(1, nameof(FenmetixDocumentData));

        // Write project info
        dict.Set("ProjectId", ProjectId ?? string.Empty);
        // The null checks are needed because SetProject can store null.
        dict.Set("ProjectName", ProjectName ?? string.Empty);

        // Write elements as nested dictionaries
        var elementsDict = new ArchivableDictionary();
        foreach (var kvp in Elements)
        {
            var elemDict = new ArchivableDictionary();
            elemDict.Set("Name", kvp.Value.Name ?? string.Empty);
            elemDict.Set("Format", (int)kvp.Value.Format);
            // The element id becomes the key of the nested dictionary, and Read gets it back from
            // there.
            elementsDict.Set(kvp.Key, elemDict);
        }
        dict.Set("Elements", elementsDict);

        // Always reports success.
        archive.WriteDictionary(dict);
        return true;
    }

    public bool Read(BinaryArchiveReader archive)
    {
        var dict = archive.ReadDictionary();
        if (dict == null)
            return false;

        // Read project info
        ProjectId = dict.GetString("ProjectId", string.Empty);
        // A missing key reads as an empty string, so data saved without project info still loads.
        ProjectName = dict.GetString("ProjectName", string.Empty);

        // Read elements
        Elements = new(StringComparer.OrdinalIgnoreCase);
        if (dict.TryGetDictionary("Elements", out var elementsDict))
        {
            foreach (var key in elementsDict.Keys)
            {
                // Entries that are not nested dictionaries are skipped without any error.
                if (elementsDict.TryGetDictionary(key, out var elemDict))
                {
                    var name = elemDict.GetString("Name", string.Empty);
                    // A missing Format reads as 0, and whatever integer is stored is cast to
                    // ExportFormat as it is.
                    var formatInt = elemDict.GetInteger("Format", 0);
                    var format = (ExportFormat)formatInt;
                    Elements[key] = new ElementMetadata(name, format);
                }
            }
        }

        return true;
    }
}

public static class FenmetixDocumentExtensions
{
    public static string? GetProjectId(this RhinoDoc doc)
    {
        return DocumentDataManager.GetDocumentData(doc)?.ProjectId;
    }

    public static string? GetProjectName(this RhinoDoc doc)
    {
        return DocumentDataManager.GetDocumentData(doc)?.ProjectName;
    }

    /// <summary>
    /// doc must be non-null. With a null doc, GetOrCreateDocumentData returns null and the
    /// assignment below throws.
    /// </summary>
    public static void SetProject(this RhinoDoc doc, string? projectId, string? projectName)
    {
        var data = DocumentDataManager.GetOrCreateDocumentData(doc)!;
        // Null values are stored as they are, and Write turns them into empty strings.
        data.ProjectId = projectId!;
        data.ProjectName = projectName!;
    }

    public static bool HasProject(this RhinoDoc doc)
    {
        // Returns false both when no data exists and when the id is empty.
        return !string.IsNullOrEmpty(doc.GetProjectId());
    }

    // Element Metadata methods
    public static ElementMetadata? GetElementMetadata(this RhinoDoc doc, string? elementId)
    {
        if (string.IsNullOrEmpty(elementId))
            return null;

        var data = DocumentDataManager.GetDocumentData(doc);
        return data != null && data.Elements.TryGetValue(elementId, out var metadata) ? metadata : null;
    }

    public static void SetElementMetadata(this RhinoDoc doc, string? elementId, string name, ExportFormat format)
    {
        if (string.IsNullOrEmpty(elementId))
            return;

        // The first metadata write creates the document's data.
        var data = DocumentDataManager.GetOrCreateDocumentData(doc);
        if (data != null)
        {
            data.Elements[elementId] = new ElementMetadata(name, format);
        }
    }

    public static void RemoveElementMetadata(this RhinoDoc doc, string? elementId)
    {
        if (string.IsNullOrEmpty(elementId))
            return;

        var data = DocumentDataManager.GetDocumentData(doc);
        data?.Elements.Remove(elementId);
    }

    public static Dictionary<string, ElementMetadata> GetAllElementMetadata(this RhinoDoc doc)
    {
        // Returns the live dictionary, so edits change the document data. When there is no data,
        // the new empty dictionary is attached to nothing.
        return DocumentDataManager.GetDocumentData(doc)?.Elements ?? [];
    }

    public static void ClearAllElementMetadata(this RhinoDoc doc)
    {
        var data = DocumentDataManager.GetDocumentData(doc);
        data?.Elements.Clear();
    }
}
