/*
 * Exercises the plug-in's commands, unit scaling, mesh conversion and web-view message parsing
 * against the shared Rhino session and its local server. Each test opens the example model through
 * OpenExample, which sets or clears the user token and document project, then drives commands by
 * typing lines and asserts on the command history text that Type returns. The "Rhino" collection
 * makes every test share one session and run one at a time. Server state is read back through
 * Element, which looks an element up by id in the project's element list.
 */
using System.Reflection;
using Rhino;
using Rhino.Geometry;
using ZenriLio.Core;
using ZenriLio.Core.Data;
using ZenriLio.Core.Mesh;
using ZenriLio.UI;
using static ZenriLio.Tests.RhinoSession;

namespace ZenriLio.Tests;

// The rules, branches and error paths the jobs rest on.
[Collection("Rhino")]
public class RuleTests(RhinoSession rhino)
{
    [Fact]
    public void Commands_WithoutAProject_AskForOne()
    {
        rhino.OpenExample(connected: false);

        // Dashed (scripted) and plain command forms alike must print the same missing-project
        // error.
        foreach (var command in new[] { "-CreateFenmetixElement", "-BulkCreateFenmetixElements", "UpdateFenmetixElement", "UpdateAllFenmetixElements", "SetFenmetixElementAssociations" })
        {
            var output = rhino.Type(command, "box1");
            Assert.Contains("Error: No project selected for this document. Run SelectFenmetixProject first.", output);
        }
    }

    [Fact]
    public void Create_CancelledSelectionOrFormatDialog_UploadsNothing()
    {
        var doc = rhino.OpenExample();

        // The first run submits an empty selection; only the second run's output, where "Cancel"
        // follows picking box1, is asserted on.
        rhino.Type("CreateFenmetixElement", "");
        var output = rhino.Type("CreateFenmetixElement", "box1", "Cancel");

        Assert.Contains("Export cancelled", output);
        Assert.Empty(doc.GetAllElementMetadata());
        Assert.DoesNotContain("Uploading", output);
    }

    [Fact]
    public void ElementIdPrompt_RefusesIdsNotInTheDocumentOrNotUuids()
    {
        var doc = rhino.OpenExample();
        // Written straight into metadata, so the prompt finds this id but rejects it for not being
        // a UUID.
        doc.SetElementMetadata("legacy-1", "Legacy", ExportFormat.Dat);

        Assert.Contains("Element id not found in document metadata: deadbeef", rhino.Type("UpdateFenmetixElement", "deadbeef"));
        Assert.Contains("Element id is not a valid UUID and cannot be updated via V2: legacy-1", rhino.Type("UpdateFenmetixElement", "legacy-1"));
        // An empty answer supplies no id at all, a third distinct message.
        Assert.Contains("No valid element id was provided.", rhino.Type("SetFenmetixElementAssociations", ""));
    }

    [Fact]
    public void Updates_OfElementsTheServerDoesNotKnow_AreReportedAndOthersKept()
    {
        var doc = rhino.OpenExample();
        rhino.Type("-CreateFenmetixElement", "box1");
        // SingleElementId needs exactly one metadata entry, so it must run before the unknown id
        // is added.
        var known = SingleElementId(doc);
        var unknown = Guid.NewGuid().ToString();
        // The unknown id exists in document metadata and has an associated object but was never
        // created on the server, which is why its update reports 404.
        doc.SetElementMetadata(unknown, "Gone", ExportFormat.Glb);
        Named(doc, "slab").AssociateWithElement(doc, unknown);
        Named(doc, "tower").AssociateWithElement(doc, known);

        var single = rhino.Type("UpdateFenmetixElement", unknown);
        var bulk = rhino.Type("UpdateAllFenmetixElements");

        Assert.Contains("(status code: 404)", single);
        Assert.Contains($"✗ {unknown}: ", bulk);
        Assert.Contains("Updated 1 element(s), 1 failed.", bulk);
        // Tower was associated with the known element, so after the bulk update its counts cover
        // box1 and tower together.
        AssertCounts(rhino.Element(known), Counts(doc, "box1", "tower"));
    }

    [Fact]
    public void Scale_ConvertsSupportedUnitsToMetresAndRefusesOthers()
    {
        var doc = rhino.OpenExample();

        doc.ModelUnitSystem = UnitSystem.Feet;
        // One foot is 0.3048 m, compared to 12 decimal places.
        Assert.Equal(0.3048, ScaleHelper.GetScaleFactor(doc), 12);

        doc.ModelUnitSystem = UnitSystem.Miles;
        var error = Assert.Throws<InvalidOperationException>(() => ScaleHelper.GetScaleFactor(doc));
        Assert.StartsWith("Unsupported unit system: Miles.", error.Message);
        // The command surfaces the same message as an error and leaves no metadata behind.
        Assert.Contains("Error: Unsupported unit system: Miles.", rhino.Type("-CreateFenmetixElement", "box1"));
        Assert.Empty(doc.GetAllElementMetadata());
    }

    [Fact]
    public void Conversion_FlagsBrepFacesOnlyAndAppliesBlockTransforms()
    {
        var doc = rhino.OpenExample();
        IReadOnlyList<FaceMesh> Faces(string name) =>
            MeshConverter.ConvertGeometryToFaceMeshes(doc, Named(doc, name).Geometry, MeshingParameters.Default);

        Assert.Equal(5, Faces("tower").Count(f => f.IsBrepFace));
        Assert.True(Faces("roof").Single().IsBrepFace);
        Assert.False(Faces("pebble").Single().IsBrepFace);
        Assert.False(Faces("box1").Single().IsBrepFace);
        // The joined mesh of tower has as many vertices as Counts sums over its parts, so joining
        // adds or drops none.
        Assert.Equal(Counts(doc, "tower").Vertices, MeshConverter.ConvertGeometryToMesh(doc, Named(doc, "tower").Geometry, MeshingParameters.Default)!.Vertices.Count);

        var block = (InstanceReferenceGeometry)Named(doc, "block1").Geometry;
        var definition = (Mesh)doc.InstanceDefinitions.FindId(block.ParentIdefId)!.GetObjects().Single().Geometry;
        var placed = Faces("block1").Single().Mesh;
        // Only the translation column Xform[0..2, 3] is added to definition vertex 4 to get the
        // expected placed position.
        var (x, y, z) = (definition.Vertices[4].X + block.Xform[0, 3], definition.Vertices[4].Y + block.Xform[1, 3], definition.Vertices[4].Z + block.Xform[2, 3]);
        // A nonzero translation makes the equality below fail if the block transform were not
        // applied.
        Assert.NotEqual(0, block.Xform[0, 3] + block.Xform[1, 3] + block.Xform[2, 3]);
        Assert.Equal(new Point3f((float)x, (float)y, (float)z), placed.Vertices[4]);

        // Packing an empty face list is refused.
        Assert.Throws<InvalidOperationException>(() => MeshDataEncoder.PackFaceMeshesToFile([], 1));
    }

    [Fact]
    public void WebViewMessages_DoubleStringifiedAreReadAndNullIgnored()
    {
        var doc = rhino.OpenExample(connected: false);
        using var dialog = new SelectFenmetixProjectDialog();
        // ParseMessage is non-public, so it is reached by reflection.
        var parse = typeof(SelectFenmetixProjectDialog).GetMethod("ParseMessage", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // The JSON literal null must be ignored, leaving the document without a project.
        parse.Invoke(dialog, ["null"]);
        Assert.False(doc.HasProject());

        // The quotes inside are backslash-escaped, as in a message stringified twice, which the
        // parser must unwrap.
        parse.Invoke(dialog, [$$"""{\"type\":\"auth-token\",\"token\":\"{{rhino.Token}}\"}"""]);
        parse.Invoke(dialog, [$$"""{\"type\":\"select-project\",\"projectId\":\"{{rhino.ProjectId}}\",\"projectName\":\"Escaped\"}"""]);

        Assert.Equal(rhino.Token, FenmetixCore.Singleton.Settings.UserToken);
        // The stored name comes from the message, not from the server's project name.
        Assert.Equal("Escaped", doc.GetProjectName());
    }
}
