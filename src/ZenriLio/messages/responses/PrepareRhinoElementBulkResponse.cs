using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZenriLio.Messages
{
    /// <summary>
    /// Response from POST /api/rhino/v2/prepare-bulk. Items align by index
    /// with the request's items array.
    /// </summary>
    public class PrepareRhinoElementBulkResponse
    {
        [JsonProperty("items")]
        public List<PrepareRhinoElementResponse>? Items { get; set; }
    }
}
