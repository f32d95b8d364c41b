/*
 * Response body of a bulk prepare step: one item per file, giving the URL to upload to, the file's
 * URL after upload, its S3 key and its file name, all optional.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZenriLio.Messages
{
    public class PrepareRhinoElementBulkResponse
    {
        [JsonProperty("items")]
        public List<PrepareRhinoElementBulkItem>? Items { get; set; } = null;
    }

    public class PrepareRhinoElementBulkItem
    {
        [JsonProperty("uploadUrl")]
        public string? UploadUrl { get; set; } = null;

        [JsonProperty("uploadedFileUrl")]
        public string? UploadedFileUrl { get; set; } = null;

        [JsonProperty("s3Key")]
        public string? S3Key { get; set; } = null;

        [JsonProperty("filename")]
        public string? Filename { get; set; } = null;
    }
}
