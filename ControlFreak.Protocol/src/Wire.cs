/*
 * Shared serializer options that leave null properties out of written JSON, plus null-returning
 * lookups on a JsonObject and the reasons a message can fail validation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ControlFreak.Protocol;

public static class Wire
{
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

public static class JsonObjectExtensions
{
    public static string? GetString(this JsonObject obj, string key)
    {
        // Returns null when the key is absent, when the value is not a JSON value, or when it is
        // not a string, such as a number.
        return obj[key] is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
    }

    public static JsonObject? GetObject(this JsonObject obj, string key)
    {
        return obj[key] as JsonObject;
    }
}

public enum ValidationFailure
{
    UnsupportedVersion,
    MissingId,
    MissingMethod,
    MissingOk,
    MissingError,
    MissingSequence
}
