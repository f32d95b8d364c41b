/*
 * Message of type "project-selected" naming the chosen project by a non-nullable id and an
 * optional display name.
 */
using Newtonsoft.Json;

namespace ZenriLio.Messages
{
    public class ProjectSelectedMessage : BaseMessage
    {
        public override string Type => "project-selected";

        [JsonProperty("projectId")]
        public string ProjectId { get; set; } = null!;

        [JsonProperty("projectName")]
        public string? ProjectName { get; set; } = null;
    }
}
