using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Eto.Forms;
using FenmetixServer;
using Microsoft.AspNetCore.Builder;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZenriLio.Core;
using ZenriLio.Core.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenriLio.Tests;

[CollectionDefinition("Rhino")]
public class RhinoCollection : ICollectionFixture<RhinoSession>
{
}

// One Rhino per test process: the plug-in loaded by the Rhino stand-in's loader, the Fenmetix
// server stand-in on 127.0.0.1 reached through the base-URL settings, the command history captured.
public sealed class RhinoSession : IDisposable
{
    private readonly StringWriter _history = new();
    private readonly WebApplication _server;
    private readonly HttpClient _api = new();

    public RhinoSession()
    {
        // A fresh directory per test process, set before the plug-in loads below so it never sees
        // settings left by another run.
        Environment.SetEnvironmentVariable("RHINO_SETTINGS_DIR", Directory.CreateTempSubdirectory("rhino-settings").FullName);
        // Port 0 lets the OS pick a free port; the bound address is read back after start, and
        // Single() assumes exactly one URL.
        _server = StandInServer.Create(["--port", "0"]);
        _server.StartAsync().GetAwaiter().GetResult();
        ServerUrl = _server.Urls.Single();
        Environment.SetEnvironmentVariable("ZENRILIO_API_BASE_URL", ServerUrl);
        Environment.SetEnvironmentVariable("ZENRILIO_WEBVIEW_BASE_URL", ServerUrl);
        _api.BaseAddress = new Uri(ServerUrl);
        var signIn = _api.PostAsJsonAsync("/auth/sign-in", new { name = "Test User", email = "test@example.com" }).Result;
        Token = signIn.Content.ReadFromJsonAsync<JsonElement>().Result.GetProperty("token").GetString()!;
        _api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        var projects = _api.GetFromJsonAsync<JsonElement>("/api/projects").Result;
        ProjectId = projects[0].GetProperty("id").GetString()!;
        ProjectName = projects[0].GetProperty("name").GetString()!;

        // Redirected before the plug-in loads so all its output lands in History; Synchronized
        // because writes may come from more than one thread.
        Console.SetOut(TextWriter.Synchronized(_history));
        RhinoApp.LoadPlugIn(typeof(FenmetixPlugin).Assembly.Location);
        RhinoApp.RaiseInitialized();
    }

    public string ServerUrl { get; }
    public string Token { get; }
    public string ProjectId { get; }
    public string ProjectName { get; }
    public string History => _history.ToString();

    public static string ExampleModel => Path.Combine(AppContext.BaseDirectory, "example-model.json");

    // Types lines on Rhino's command line; returns what the command history printed meanwhile.
    public string Type(params string[] lines)
    {
        // Only output appended after this offset belongs to this call.
        var start = History.Length;
        RhinoApp.SendKeystrokes(string.Join("\n", lines), true);
        // Rhino runs typed lines on the thread that loaded the plug-in; xUnit may run a test on another one.
        RhinoApp.ProcessInput();
        return History[start..];
    }

    // Opens the example model as the active document, signed in and connected to the first project.
    public RhinoDoc OpenExample(bool connected = true)
    {
        Type($"Open \"{ExampleModel}\"");
        var doc = RhinoDoc.ActiveDoc;
        // A null token leaves the document signed out, so commands take their no-project path.
        FenmetixCore.Singleton.Settings.UserToken = connected ? Token : null;
        if (connected)
            doc.SetProject(ProjectId, ProjectName);
        return doc;
    }

    public JsonElement Element(string elementId) =>
        _api.GetFromJsonAsync<JsonElement[]>($"/api/projects/{ProjectId}/elements").Result!
            .SingleOrDefault(e => e.GetProperty("id").GetString() == elementId);

    /// <summary>
    /// Throws if the example model has no object of that name.
    /// </summary>
    public static RhinoObject Named(RhinoDoc doc, string name) => doc.Objects.First(o => o.Attributes.Name == name);

    public static IEnumerable<Mesh> Meshes(RhinoObject obj) => obj.Geometry switch
    {
        Mesh mesh => [mesh],
        Brep brep => brep.Faces,
        _ => throw new NotSupportedException(),
    };

    // The vertex and triangle counts of the objects' meshes, quads counted as two triangles.
    public static (int Vertices, int Triangles) Counts(RhinoDoc doc, params string[] names)
    {
        var meshes = names.SelectMany(n => Meshes(Named(doc, n))).ToList();
        return (meshes.Sum(m => m.Vertices.Count), meshes.Sum(m => m.Faces.Sum(f => f.IsQuad ? 2 : 1)));
    }

    public static void AssertCounts(JsonElement element, (int Vertices, int Triangles) expected)
    {
        Assert.Equal(expected.Vertices, element.GetProperty("vertexCount").GetInt32());
        Assert.Equal(expected.Triangles, element.GetProperty("triangleCount").GetInt32());
    }

    /// <summary>
    /// Throws unless the document holds exactly one element's metadata.
    /// </summary>
    public static string SingleElementId(RhinoDoc doc) => doc.GetAllElementMetadata().Single().Key;

    public void Dispose()
    {
        // Rhino shuts down while the server is still up, then the server stops.
        RhinoApp.Shutdown();
        _server.StopAsync().GetAwaiter().GetResult();
    }
}
