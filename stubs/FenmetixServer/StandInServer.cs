// Stand-in for the Fenmetix API, its web app (sign-in, project picker) and its S3 upload bucket, held in memory.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace FenmetixServer;

public static class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("port", 5080)}");
        // With Kestrel's request-body limit lifted, a bucket PUT of any size is taken whole into
        // memory, whereas S3 refuses a single PUT above 5 GB.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        var app = builder.Build();
        var s = new Store(Path.Combine(AppContext.BaseDirectory, "projects.json"));
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Fenmetix stand-in listening on {string.Join(", ", app.Urls)}"));

        app.Use(async (ctx, next) =>
        {
            try
            {
                await next();
            }
            catch (ApiError e)
            {
                ctx.Response.StatusCode = e.Status;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync(e.Message);
            }
        });

        app.MapGet("/rhino-to-fenmetix", () => Results.File(Path.Combine(AppContext.BaseDirectory, "page.html"), "text/html"));
        app.MapPost("/auth/sign-in", (SignIn r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name) || string.IsNullOrWhiteSpace(r.Email))
            {
                throw new ApiError(400, "name and email are required");
            }
            var token = Guid.NewGuid().ToString("N");
            s.Tokens[token] = r;
            return new { token, userName = r.Name, userEmail = r.Email };
        });
        app.MapGet("/api/projects", (HttpContext c) =>
        {
            s.Auth(c);
            return s.Projects.Values.Select(p => new { id = p.Id, name = p.Name });
        });
        app.MapGet("/api/projects/{projectId}/elements", (HttpContext c, string projectId) =>
        {
            var p = s.Project(c, projectId);
            lock (p)
            {
                return p.Elements.Select(e => new { id = e.Id, name = e.Name, fileType = e.FileType, byteSize = e.ByteSize, vertexCount = e.VertexCount, triangleCount = e.TriangleCount }).ToList();
            }
        });

        app.MapPost("/api/rhino/v2/prepare", (HttpContext c, PrepareItem r) => s.Prepare(c, s.Project(c, r.ProjectId), r));
        app.MapPost("/api/rhino/v2/prepare-bulk", (HttpContext c, BulkRequest<PrepareItem> r) =>
        {
            var p = s.Project(c, r.ProjectId);
            return new { items = (r.Items ?? throw new ApiError(400, "items is required")).Select(i => s.Prepare(c, p, i)).ToList() };
        });
        app.MapPost("/api/rhino/v2/commit", (HttpContext c, CommitItem r) => s.Commit(c, s.Project(c, r.ProjectId), r));
        app.MapPost("/api/rhino/v2/commit-bulk", (HttpContext c, BulkRequest<CommitItem> r) =>
        {
            var p = s.Project(c, r.ProjectId);
            return new
            {
                items = (r.Items ?? throw new ApiError(400, "items is required")).Select(i =>
                {
                    try
                    {
                        var ok = s.Commit(c, p, i);
                        return new BulkResult("success", ok.ElementId, ok.ElementName, ok.FileUrl, null);
                    }
                    catch (ApiError e)
                    {
                        return new BulkResult("error", i.ElementId, null, null, e.Message);
                    }
                }).ToList()
            };
        });
        app.MapPost("/api/rhino/createRhinoElement", async (HttpContext c, string? projectId, string? elementId) =>
        {
            var p = s.Project(c, projectId);
            var file = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files["file"] : null;
            if (file is null)
            {
                throw new ApiError(400, "multipart field 'file' is required");
            }
            var key = s.NewKey(p, file.FileName);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            s.Uploads[key].Data = ms.ToArray();
            var mode = string.IsNullOrEmpty(elementId) ? "create" : "update";
            return s.Commit(c, p, new CommitItem(p.Id, key, "dat", mode, elementId));
        });

        // Accepts a PUT to any prepared key with no signature, expiry or content-type check,
        // unlike an S3 presigned URL; repeating the PUT replaces the data, as in S3.
        app.MapPut("/bucket/{**key}", async (HttpContext c, string key) =>
        {
            if (!s.Uploads.TryGetValue(key, out var u))
            {
                // Errors here are plain text, while S3 reports bucket errors as XML documents.
                throw new ApiError(403, $"No upload was prepared for key '{key}'");
            }
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            u.ContentType = c.Request.ContentType ?? "application/octet-stream";
            u.Data = ms.ToArray();
            // Replies 200 with no ETag header, which S3 returns for each successful PUT.
            return Results.Ok();
        });
        // A key that was prepared but never uploaded also gives 404 here; S3 answers a missing key
        // with 404 NoSuchKey only when the caller may list the bucket, else with 403.
        app.MapGet("/bucket/{**key}", (string key) => s.Uploads.TryGetValue(key, out var u) && u.Data is { } d
            ? Results.Bytes(d, u.ContentType)
            : throw new ApiError(404, $"No file at key '{key}'"));
        return app;
    }
}

public sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public record SignIn(string? Name, string? Email);
public record PrepareItem(string? ProjectId, string? Filename, string? ContentType, string? FileType);
public record CommitItem(string? ProjectId, string? S3Key, string? FileType, string? Mode, string? ElementId);
public record BulkRequest<T>(string? ProjectId, List<T>? Items);
public record PrepareResult(string UploadUrl, string UploadedFileUrl, string S3Key, string? Filename);
public record CommitResult(string Message, string FileUrl, string ElementId, string ElementName);
public record BulkResult(string Status, string? ElementId, string? ElementName, string? FileUrl, string? Error);

sealed class Project(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public List<Element> Elements { get; } = [];
    public int Created;
}

sealed class Element
{
    public string Id = "", Name = "", FileType = "", FileUrl = "";
    public long ByteSize, VertexCount, TriangleCount;
}

sealed class Upload(string projectId)
{
    public string ProjectId { get; } = projectId;
    public byte[]? Data;
    public string ContentType = "application/octet-stream";
}

sealed class Store
{
    public readonly ConcurrentDictionary<string, SignIn> Tokens = new();
    public readonly ConcurrentDictionary<string, Upload> Uploads = new();
    public readonly Dictionary<string, Project> Projects = new(StringComparer.OrdinalIgnoreCase);

    public Store(string projectsFile)
    {
        foreach (var p in JsonNode.Parse(File.ReadAllText(projectsFile))!.AsArray())
        {
            Projects[(string)p!["id"]!] = new Project((string)p["id"]!, (string)p["name"]!);
        }
    }

    public void Auth(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !Tokens.ContainsKey(h[7..].Trim()))
        {
            throw new ApiError(401, "Missing or invalid bearer token");
        }
    }

    public Project Project(HttpContext c, string? id)
    {
        Auth(c);
        return id != null && Projects.TryGetValue(id, out var p) ? p : throw new ApiError(404, $"Project '{id}' not found");
    }

    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    public string NewKey(Project p, string? filename)
    {
        var safe = new string((filename ?? "file").Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-' or '_' ? ch : '_').ToArray());
        var key = $"{p.Id}/{Guid.NewGuid():N}/{safe}";
        Uploads[key] = new Upload(p.Id);
        return key;
    }

    public PrepareResult Prepare(HttpContext c, Project p, PrepareItem r)
    {
        var key = NewKey(p, r.Filename);
        var url = $"{Base(c)}/bucket/{key}";
        // Gives the same plain URL for upload and download, where S3 presigned URLs carry
        // signature query parameters and are signed for one operation each.
        return new PrepareResult(url, url, key, r.Filename);
    }

    public CommitResult Commit(HttpContext c, Project p, CommitItem r)
    {
        if (r.S3Key is null || !Uploads.TryGetValue(r.S3Key, out var u) || u.ProjectId != p.Id || u.Data is null)
        {
            throw new ApiError(400, $"s3Key '{r.S3Key}' has not been uploaded to this project");
        }
        Element? e = null;
        lock (p)
        {
            if (r.Mode == "update")
            {
                e = p.Elements.FirstOrDefault(x => x.Id == r.ElementId) ?? throw new ApiError(404, $"Element '{r.ElementId}' not found in project");
            }
            else if (r.Mode != "create")
            {
                throw new ApiError(400, $"mode must be 'create' or 'update', not '{r.Mode}'");
            }
        }
        var (vertices, triangles) = r.FileType switch
        {
            "dat" => Dat(u.Data),
            "glb" => Glb(u.Data),
            _ => throw new ApiError(400, $"Unsupported fileType '{r.FileType}' (expected 'dat' or 'glb')")
        };
        lock (p)
        {
            if (e is null)
            {
                e = new Element { Id = Guid.NewGuid().ToString(), Name = $"Element {++p.Created}" };
                p.Elements.Add(e);
            }
            (e.FileType, e.FileUrl, e.ByteSize, e.VertexCount, e.TriangleCount) = (r.FileType!, $"{Base(c)}/bucket/{r.S3Key}", u.Data.Length, vertices, triangles);
            return new CommitResult(r.Mode == "create" ? "Element created" : "Element updated", e.FileUrl, e.Id, e.Name);
        }
    }

    static (long, long) Dat(byte[] b)
    {
        uint U(long at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)at));
        if (b.Length < 16)
        {
            throw new ApiError(400, $"DAT is {b.Length} bytes, shorter than its 16-byte header");
        }
        if (U(0) != 0x4C435241 || U(4) != 2)
        {
            throw new ApiError(400, $"DAT header has fourCC 0x{U(0):X8} version {U(4)}, expected 0x4C435241 ('ARCL') version 2");
        }
        long vdc = U(8), idx = U(12), v = vdc / 3, t = idx / 3;
        if (vdc % 3 != 0 || idx % 3 != 0 || v == 0 || t == 0)
        {
            throw new ApiError(400, $"DAT header counts vertexData={vdc} index={idx} must be non-zero multiples of 3");
        }
        var need = 16 + vdc * 8 + idx * 4 + t * 4 + v * 12;
        if (b.Length != need)
        {
            throw new ApiError(400, $"DAT is {b.Length} bytes but its header counts (vertexData={vdc}, index={idx}) need {need}");
        }
        var at = 16 + vdc * 8;
        for (long i = 0; i < idx; i++)
        {
            if (U(at + i * 4) >= v)
            {
                throw new ApiError(400, $"DAT index {i} is {U(at + i * 4)}, out of range for {v} vertices");
            }
        }
        return (v, t);
    }

    static (long, long) Glb(byte[] b)
    {
        uint U(int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
        if (b.Length < 20 || U(0) != 0x46546C67)
        {
            throw new ApiError(400, "Not a binary glTF (missing 'glTF' magic)");
        }
        if (U(4) != 2 || U(8) != b.Length)
        {
            throw new ApiError(400, $"GLB header says version {U(4)} and {U(8)} bytes; expected version 2 and {b.Length} bytes");
        }
        if (U(16) != 0x4E4F534A || 20L + U(12) > b.Length)
        {
            throw new ApiError(400, "GLB first chunk is not a JSON chunk within the file");
        }
        try
        {
            var j = JsonNode.Parse(b.AsSpan(20, (int)U(12)))!;
            var acc = j["accessors"]!.AsArray();
            long Count(JsonNode? i) => (long)acc[(int)i!]!["count"]!;
            long v = 0, t = 0;
            foreach (var pr in (j["meshes"]?.AsArray() ?? []).SelectMany(m => m!["primitives"]!.AsArray()))
            {
                var n = Count(pr!["attributes"]!["POSITION"]);
                v += n;
                t += (pr["indices"] is { } ix ? Count(ix) : n) / 3;
            }
            return v > 0 && t > 0 ? (v, t) : throw new ApiError(400, "GLB has no triangles");
        }
        catch (Exception x) when (x is not ApiError)
        {
            throw new ApiError(400, $"GLB JSON chunk is invalid: {x.Message}");
        }
    }
}
