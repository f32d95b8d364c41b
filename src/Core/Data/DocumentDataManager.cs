/*
 * Keeps one FenmetixDocumentData per Rhino document in a process-wide concurrent map keyed by the
 * document's runtime serial number; entries exist until removed.
 */
using System.Collections.Concurrent;
using Rhino;

namespace ZenriLio.Core.Data;

public static class DocumentDataManager
{
    private static readonly ConcurrentDictionary<uint, FenmetixDocumentData> DocumentData = new();

    public static FenmetixDocumentData? GetOrCreateDocumentData(RhinoDoc doc)
    {
        if (doc == null)
            return null;

        var docId = doc.RuntimeSerialNumber;
        // GetOrAdd stores at most one instance per serial number, so concurrent callers for the
        // same document get the same object.
        return DocumentData.GetOrAdd(docId, _ => new FenmetixDocumentData());
    }

    public static FenmetixDocumentData? GetDocumentData(RhinoDoc doc)
    {
        if (doc == null)
            return null;

        var docId = doc.RuntimeSerialNumber;
        // Unlike GetOrCreateDocumentData, this lookup never creates an entry and returns null for
        // an unknown document.
        return DocumentData.TryGetValue(docId, out var data) ? data : null;
    }

    public static FenmetixDocumentData? GetDocumentData(uint documentSerialNumber)
    {
        return DocumentData.TryGetValue(documentSerialNumber, out var data) ? data : null;
    }

    internal static void SetDocumentData(uint documentSerialNumber, FenmetixDocumentData data)
    {
        // The indexer replaces any data already stored for that serial number.
        DocumentData[documentSerialNumber] = data;
    }

    internal static void RemoveDocumentData(uint documentSerialNumber)
    {
        DocumentData.TryRemove(documentSerialNumber, out _);
    }
}
