/*
 * Response body of a bulk commit: a list of items, each reporting one element's status, id, name,
 * file URL or error.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZenriLio.Messages
{
    public class CommitRhinoElementBulkResponse
    {
        [JsonProperty("items")]
        public List<CommitRhinoElementBulkItem>? Items { get; set; } = null;
    }

    public class CommitRhinoElementBulkItem
    {
        [JsonProperty("status")]
        public string? Status { get; set; } = null;

        [JsonProperty("elementId")]
        public string? ElementId { get; set; } = null;

        [JsonProperty("elementName")]
        public string? ElementName { get; set; } = null;

        [JsonProperty("fileUrl")]
        public string? FileUrl { get; set; } = null;

        [JsonProperty("error")]
        public string? Error { get; set; } = null;

        /// <summary>
        /// True only for the exact lowercase string "success"; a null or any other status counts as
        /// a failure.
        /// </summary>
        public bool IsSuccess => Status == "success";
    }
}
