/*
 * Response body of a single prepare step: upload URL, resulting file URL and S3 key, each possibly
 * null.
 */
using Newtonsoft.Json;

namespace ZenriLio.Messages
{
    public class PrepareRhinoElementResponse
    {
        [JsonProperty("uploadUrl")]
        public string? UploadUrl { get; set; } = null;

        [JsonProperty("uploadedFileUrl")]
        public string? UploadedFileUrl { get; set; } = null;

        [JsonProperty("s3Key")]
        public string? S3Key { get; set; } = null;
    }
}
