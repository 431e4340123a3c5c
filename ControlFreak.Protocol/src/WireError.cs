/*
 * An error payload with a code, a message and an optional extra object, plus an exception that
 * carries one. Code and Msg default to empty strings.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ControlFreak.Protocol;

public sealed class WireError
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("msg")]
    public string Msg { get; set; } = "";

    public WireError()
    {
    }

    public WireError(string code, string msg)
    {
        Code = code;
        Msg = msg;
    }

    /// <summary>
    /// When written with Wire.Options, a null P is left out of the JSON.
    /// </summary>
    [JsonPropertyName("p")]
    public JsonObject? P { get; set; }
}

public sealed class WireException(WireError error) : Exception(null, null)
{
    public WireError Error { get; } = error;
}
