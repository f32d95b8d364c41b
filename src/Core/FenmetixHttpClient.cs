/*
 * Uploads mesh files to the backend API by two routes: a v1 multipart POST that returns the
 * created element, and a v2 flow that asks the API for a pre-signed URL, PUTs the file there, then
 * commits the stored key. Every request goes through one static HttpClient whose handler chain
 * adds a tracing span and, for the API host only, version headers. The Bearer token is read from
 * the core's settings on each request, so a changed token applies to the next call. The v1 methods
 * catch errors, log them and return null, while the v2 and bulk methods let exceptions reach the
 * caller. A bulk upload prepares all items in one call, runs at most four PUTs at a time, and
 * commits in one call, pairing items with prepared slots by index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using ZenriLio.Messages;
using ZenriLio.Observability;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ZenriLio.Core
{
    public class FenmetixHttpClient
    {
        // Reused across the plugin's lifetime so that the underlying
        // connection pool is shared instead of opening a new one per request.
        //
        // The handler chain, outermost first: FenmetixTracingHandler →
        // FenmetixVersionHandler → HttpClientHandler. Version stamping is
        // scoped to the Fenmetix API host.
        private static readonly HttpClient HttpClient = new HttpClient(
            new FenmetixTracingHandler(
                new FenmetixVersionHandler(new HttpClientHandler())));

        /// <summary>
        /// Legacy v1 multipart endpoint.
        /// </summary>
        private readonly string _v1CreateUrl;

        // v2 prepare/commit endpoints, single and bulk.
        private readonly string _v2CommitUrl;
        private readonly string _v2CommitBulkUrl;
        private readonly string _v2PrepareUrl;
        private readonly string _v2PrepareBulkUrl;

        /// <summary>
        /// Bounds the parallel PUTs in BulkSendMeshesToServer: with 10 items, at most 4 uploads run
        /// at once and the other 6 wait on the semaphore.
        /// </summary>
        private const int BulkUploadMaxConcurrency = 4;
        /// <summary>
        /// Supplies Settings, whose UserToken is read fresh for every request instead of being
        /// cached on this instance.
        /// </summary>
        private FenmetixCore _core;

        public FenmetixHttpClient(FenmetixCore core)
        {
            _core = core;
            // ApiBaseUrl reads ZENRILIO_API_BASE_URL when this constructor runs, so a later change
            // to that variable does not reach an existing instance.
            _v1CreateUrl = EnvironmentConfig.ApiBaseUrl + "/api/rhino/createRhinoElement";
            _v2CommitUrl = EnvironmentConfig.ApiBaseUrl + "/api/rhino/v2/commit";
            _v2CommitBulkUrl = EnvironmentConfig.ApiBaseUrl + "/api/rhino/v2/commit-bulk";
            _v2PrepareUrl = EnvironmentConfig.ApiBaseUrl + "/api/rhino/v2/prepare";
            _v2PrepareBulkUrl = EnvironmentConfig.ApiBaseUrl + "/api/rhino/v2/prepare-bulk";
        }

        /// <summary>
        /// One place for projectId/elementId/auth wiring on the v1 multipart path.
        /// Caller passes the body content (bytes or stream) and disposes the response.
        /// </summary>
        private async Task<HttpResponseMessage> SendMultipartRequest(
            HttpContent fileContent,
            string projectId,
            string elementId = null)
        {
            // Throws before any content is built or sent; both public v1 callers catch this and
            // log it.
            if (string.IsNullOrEmpty(projectId))
            {
                throw new InvalidOperationException("No Project selected");
            }

            using var multipartContent = new MultipartFormDataContent();
            // Sets the type on the file part itself, replacing any content type the caller set on
            // it.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The server sees the part name "file" and this fixed file name, whatever path or byte
            // array the content came from.
            multipartContent.Add(fileContent, "file", "extracted_mesh.dat");

            var uriBuilder = new UriBuilder(_v1CreateUrl);
            // An empty parsed collection gives a query builder whose ToString URL-encodes the
            // values, so ids with reserved characters are escaped.
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["projectId"] = projectId;
            // A null or empty elementId is left out, so the query then carries only projectId.
            if (!string.IsNullOrEmpty(elementId))
            {
                query["elementId"] = elementId;
            }
            uriBuilder.Query = query.ToString() ?? string.Empty;
            var url = uriBuilder.Uri.ToString();

            // The request and the multipart wrapper are disposed when this method returns, after
            // SendAsync has finished; the response itself is handed back undisposed for the caller
            // to read and dispose.
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = multipartContent;

            // With no stored token, no Authorization header is added and the request is still
            // sent.
            if (!string.IsNullOrEmpty(_core.Settings.UserToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _core.Settings.UserToken);
            }

            return await HttpClient.SendAsync(request);
        }

        // ─── v2 JSON helpers ──────────────────────────────────────────────

        /// <summary>
        /// Build a Bearer-authenticated JSON request and parse the typed
        /// response. Caller supplies an anonymous body shape that matches
        /// the backend's DTO (field names follow the JSON wire format).
        /// </summary>
        private async Task<T> SendAuthorizedJsonRequest<T>(string url, object body)
        {
            // Newtonsoft uses the anonymous type's member names as written, so the member names in
            // each caller's body are the JSON field names.
            var json = JsonConvert.SerializeObject(body);

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            if (!string.IsNullOrEmpty(_core.Settings.UserToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _core.Settings.UserToken);
            }

            // The response is disposed only after ParseJsonResponse has read its body.
            using var response = await HttpClient.SendAsync(request);

            return await ParseJsonResponse<T>(response);
        }

        /// <summary>
        /// Deserialise the response into T, surfacing an FenmetixApiException
        /// with the server's HTTP status code so callers can react.
        /// </summary>
        private static async Task<T> ParseJsonResponse<T>(HttpResponseMessage response)
        {
            // The body is read before the status check so that an error message can carry the
            // server's text.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // For example, a 403 with body "denied" becomes the message "Forbidden - denied"
                // with StatusCode 403 attached.
                throw new FenmetixApiException($"{response.StatusCode} - {responseContent}", response.StatusCode);
            }

            try
            {
                var parsed = JsonConvert.DeserializeObject<T>(responseContent);
                // A literal JSON null body deserializes to null and is turned into an exception
                // instead of being returned.
                if (parsed == null)
                {
                    throw new FenmetixApiException("Response deserialized to null");
                }
                return parsed;
            }
            catch (JsonException ex)
            {
                // Only JSON parse errors are rewrapped here; the null-result exception above is
                // not a JsonException, so it passes through unchanged.
                throw new FenmetixApiException("Error parsing response: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// PUT a local file to a pre-signed S3 URL.
        /// </summary>
        private async Task UploadFileToPresignedUrl(string uploadUrl, string filePath, string contentType)
        {
            // The using on the request cascades to the StreamContent which
            // in turn disposes the FileStream it wraps.
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
            // No Authorization header is set: the pre-signed URL carries its own signature, and
            // the version handler adds nothing because this host is not the API host.
            using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
            request.Content = new StreamContent(fileStream);
            // Callers pass the same contentType they sent to prepare, for both the single and the
            // bulk path.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

            using var response = await HttpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new FenmetixApiException($"{response.StatusCode} - {errorContent}", response.StatusCode);
            }
        }

        /// <summary>
        /// Flow diagram:
        //  Rhino Plugin          API                         S3 Bucket
        //      │                        │                       │
        //      │─1. POST /prepare ─────>│                       │
        //      │                        │                       │
        //      │<---- uploadUrl --------│                       │
        //      │                        │                       │
        //      │─2. PUT mesh.dat ────────────────────────────-->│
        //      │                        │                       │
        //      │<---- 200 OK -----------|───────────────────────│
        //      │                        │                       │
        //      │─3. POST /commit ──────>│                       │
        //      │    { s3Key: "..." }    │                       │
        //      │                        │                       │
        /// </summary>
        private async Task<PrepareRhinoElementResponse> PrepareRhinoElementUpload(
            string projectId,
            string filename,
            string contentType,
            string fileType)
        {
            // Checked before any network call, so nothing is prepared for an empty project.
            if (string.IsNullOrEmpty(projectId))
            {
                throw new InvalidOperationException("No Project selected");
            }

            return await SendAuthorizedJsonRequest<PrepareRhinoElementResponse>(_v2PrepareUrl, new
            {
                projectId,
                filename,
                contentType,
                fileType
            });
        }

        private async Task<CommitRhinoElementResponse> CommitRhinoElement(
            string projectId,
            string s3Key,
            string fileType,
            string elementId)
        {
            if (string.IsNullOrEmpty(projectId))
            {
                throw new InvalidOperationException("No Project selected");
            }

            // An empty elementId becomes mode "create" with elementId sent as null, for example ""
            // gives create and null, while "abc" gives update and "abc".
            var mode = string.IsNullOrEmpty(elementId) ? "create" : "update";

            return await SendAuthorizedJsonRequest<CommitRhinoElementResponse>(_v2CommitUrl, new
            {
                projectId,
                s3Key,
                fileType,
                mode,
                elementId = string.IsNullOrEmpty(elementId) ? null : elementId
            });
        }

        /// <summary>
        /// Parses the v1 create response and logs the raw body at debug level on success.
        /// </summary>
        private async Task<CreateRhinoElementResponse> ParseResponse(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadAsStringAsync();
                try
                {
                    // A null result falls through to the throw below; that exception is not a
                    // JsonException, so the catch does not rewrap it.
                    CreateRhinoElementResponse? data = JsonConvert.DeserializeObject<CreateRhinoElementResponse>(result);

                    if (data != null)
                    {
                        Telemetry.Logger.LogDebug("Create element response: {response}", result);
                       return data;
                    }
                    throw new FenmetixApiException("Response deserialized to null");
                   
                }
                catch (JsonException ex)
                {
                    throw new FenmetixApiException("Error parsing response: " + ex.Message, ex);
                }
            }
            // On a failed status, the body is read and put into the message together with the
            // status code.
            var errorContent = await response.Content.ReadAsStringAsync();
            throw new FenmetixApiException($"{response.StatusCode} - {errorContent}", response.StatusCode);
        }
        /// <summary>
        /// The byte content and the response are disposed once the response has been parsed or an
        /// exception has been thrown.
        /// </summary>
        public async Task<CreateRhinoElementResponse?> SendMeshToServer(byte[] meshData, string projectId, string? elementId = null)
        {
            try
            {
                using var fileContent = new ByteArrayContent(meshData);
                using var response = await SendMultipartRequest(fileContent, projectId, elementId);
                return await ParseResponse(response);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException, such as no project selected, is logged with a
                // shorter prefix; any other exception gets the "Error sending mesh" prefix. Both
                // cases return null.
                ConsoleLog.Error($"Error: {ex.Message}");
            }
            catch (Exception ex)
            {
                ConsoleLog.Error($"Error sending mesh: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Upload a single element through the v2 prepare/upload/commit flow.
        /// Caller specifies the file type explicitly.
        /// </summary>
        public async Task<CommitRhinoElementResponse?> SendMeshToServerV2FromFile(
            string meshFilePath,
            string projectId,
            string filename,
            string contentType,
            string fileType,
            string? elementId = null)
        {
            // There is no try/catch: a failure in prepare, upload or commit reaches the caller,
            // and the steps after it are skipped.
            Telemetry.Logger.LogInformation(
                "Pushing mesh {filename} ({fileType}) to project {projectId}",
                filename, fileType, projectId);

            // The order is required: the PUT needs UploadUrl from prepare and the commit needs its
            // S3Key, and a failed PUT throws before the commit, so no element is committed for a
            // file that never arrived.
            var prepareResponse = await PrepareRhinoElementUpload(projectId, filename, contentType, fileType);
            await UploadFileToPresignedUrl(prepareResponse.UploadUrl, meshFilePath, contentType);
            var commit = await CommitRhinoElement(projectId, prepareResponse.S3Key, fileType, elementId);

            Telemetry.Logger.LogInformation("Committed element {elementId}", commit?.ElementId);
            return commit;
        }

        /// <summary>
        /// The file at meshFilePath is deleted in the finally block whether the send succeeds or
        /// fails, so the path is expected to be a temporary file the caller no longer needs.
        /// SendMeshToServerV2FromFile does not delete its file.
        /// </summary>
        public async Task<CreateRhinoElementResponse?> SendMeshToServerFromFile(string meshFilePath, string projectId, string? elementId = null)
        {
            try
            {
                using var fileStream = new FileStream(meshFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
                using var fileContent = new StreamContent(fileStream);
                using var response = await SendMultipartRequest(fileContent, projectId, elementId);
                return await ParseResponse(response);
            }
            catch (InvalidOperationException ex)
            {
                ConsoleLog.Error($"Error: {ex.Message}");
            }
            catch (Exception ex)
            {
                ConsoleLog.Error($"Error sending mesh: {ex.Message}");
            }
            finally
            {
                // The using-declared stream is scoped to the try block and is disposed when that
                // block exits, before this runs, so the file is closed when Delete is attempted.
                if (File.Exists(meshFilePath))
                {
                    try
                    {
                        File.Delete(meshFilePath);
                    }
                    catch (IOException ex)
                    {
                        // A failed delete is only logged, and the value already returned from the
                        // try block still stands.
                        ConsoleLog.Warning($"Warning: Could not delete temporary file: {meshFilePath}: {ex.Message}");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Full bulk pipeline:
        /// 1. POST /prepare-bulk  →  N pre-signed S3 URLs (held in memory)
        /// 2. PUT each file to S3 in parallel
        /// 3. POST /commit-bulk   →  one entry per uploaded file
        /// 4. Return commit result to caller
        /// </summary>
        public async Task<CommitRhinoElementBulkResponse?> BulkSendMeshesToServer(
            string projectId,
            IReadOnlyList<BulkUploadItem> items)
        {
            // These checks throw straight to the caller; unlike the v1 methods, nothing here
            // catches them.
            if (string.IsNullOrEmpty(projectId))
            {
                throw new InvalidOperationException("No Project selected");
            }
            if (items == null || items.Count == 0)
            {
                throw new InvalidOperationException("No items to upload");
            }

            // 1. Prepare bulk
            var prepareResponse = await SendAuthorizedJsonRequest<PrepareRhinoElementBulkResponse>(_v2PrepareBulkUrl, new
            {
                projectId,
                items = items.Select(i => new { filename = i.Filename, contentType = i.ContentType, fileType = i.FileType }).ToArray()
            });

            // Results are paired with items by index, so the counts must match: for example, 3
            // items with 2 prepared slots throws before any upload starts.
            if (prepareResponse?.Items == null || prepareResponse.Items.Count != items.Count)
            {
                throw new FenmetixApiException(
                    $"Bulk prepare returned {prepareResponse?.Items?.Count ?? 0} items for {items.Count} requested");
            }

            // 2. Upload to S3 — bounded concurrency, not a raw Task.WhenAll.
            using (var uploadActivity = Telemetry.Source
                .StartActivity("s3.upload_batch", ActivityKind.Internal))
            {
                // Records how many files the batch holds on the span that wraps all the uploads.
                uploadActivity?.SetTag("fenmetix.upload.file_count", items.Count);

                using var semaphore = new SemaphoreSlim(BulkUploadMaxConcurrency, BulkUploadMaxConcurrency);
                // The indexed Select pairs item idx with prepared slot idx, and ToArray starts
                // every task at once, each then waiting on the semaphore. WhenAll throws if any
                // upload fails, once all have finished, and the commit is then skipped.
                await Task.WhenAll(items.Select(async (item, idx) =>
                {
                    // The wait happens before the try, so Release runs only after a slot was
                    // actually taken.
                    await semaphore.WaitAsync();
                    try
                    {
                        await UploadFileToPresignedUrl(prepareResponse.Items[idx].UploadUrl, item.FilePath, item.ContentType);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }).ToArray());
            }

            // 3. Commit bulk — one entry per item. Items in 'create' mode
            // get fileType; entries in 'update' mode additionally pin a target
            // elementId.
            var commit = await SendAuthorizedJsonRequest<CommitRhinoElementBulkResponse>(_v2CommitBulkUrl, new
            {
                projectId,
                items = items.Select((src, idx) => src.Mode == "update"
                    ? (object)new
                    {
                        // Only an exact, case-sensitive Mode of "update" produces this shape,
                        // which pins the target ElementId.
                        s3Key = prepareResponse.Items[idx].S3Key,
                        fileType = src.FileType,
                        mode = "update",
                        elementId = src.ElementId
                    }
                    : (object)new
                    {
                        // Any other Mode, including null or "Update", is committed as create and
                        // sends no elementId.
                        s3Key = prepareResponse.Items[idx].S3Key,
                        fileType = src.FileType,
                        mode = "create"
                    }).ToArray()
            });

            // The parsed commit result is returned as is, with no per-item check here.
            return commit;
        }
    }

    /// <summary>
    /// One file in a bulk upload. The mode is chosen per item,
    /// not per batch.
    /// </summary>
    public class BulkUploadItem
    {
        /// <summary>
        /// The local file that is read for the PUT; Filename is only sent to prepare.
        /// </summary>
        public string FilePath { get; set; }
        public string Filename { get; set; }
        public string ContentType { get; set; }
        public string FileType { get; set; }
        /// <summary>
        /// Compared case-sensitively to "update" during the bulk commit; any other value is treated
        /// as create.
        /// </summary>
        public string Mode { get; set; }       // "create" | "update"
        /// <summary>
        /// Sent only when Mode is exactly "update"; ignored otherwise.
        /// </summary>
        public string ElementId { get; set; }  // used when Mode == "update"
    }
}
