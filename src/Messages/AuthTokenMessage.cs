/*
 * Message of type "auth-token" carrying a non-nullable token and an optional user name and email,
 * serialized with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace ZenriLio.Messages;

public class AuthTokenMessage : BaseMessage
{
    public override string Type => "auth-token";

    [JsonProperty("token")]
    public string Token { get; set; } = null!;

    [JsonProperty("userName")]
    public string? UserName { get; set; } = null;

    [JsonProperty("userEmail")]
    public string? UserEmail { get; set; } = null;
}
