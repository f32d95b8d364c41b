/*
 * Response body of a single commit, holding a message plus the committed element's id, name and
 * file URL, each possibly absent.
 */
using Newtonsoft.Json;

namespace ZenriLio.Messages
{
    public class CommitRhinoElementResponse
    {
        [JsonProperty("message")]
        public string? Message { get; set; } = null;

        [JsonProperty("fileUrl")]
        public string? FileUrl { get; set; } = null;

        [JsonProperty("elementId")]
        public string? ElementId { get; set; } = null;

        [JsonProperty("elementName")]
        public string? ElementName { get; set; } = null;
    }
}
