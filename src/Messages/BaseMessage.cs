/*
 * Base for typed messages; each subclass serializes a fixed "type" discriminator.
 */
using Newtonsoft.Json;

namespace ZenriLio.Messages;

public abstract class BaseMessage
{
    [JsonProperty("type")]
    public abstract string Type { get;  }
}
