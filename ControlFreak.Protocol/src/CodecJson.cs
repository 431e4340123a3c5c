/*
 * Defines the single JSON envelope for requests, responses and events, built by the static
 * factories, written with ToBytes and read back with TryParse. Parsing and checking are separate
 * steps: TryParse only enforces what the serializer enforces (the required v and t members and
 * string-only kinds), while Validate checks the version and the members each kind needs.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ControlFreak.Protocol;

// MessageKind serializes to its wire string; integer values are rejected.
public sealed class MessageKindConverter : JsonStringEnumConverter<MessageKind>
{
    /// <summary>
    /// A null naming policy keeps the enum member names as the wire strings, and with integer
    /// values disallowed a numeric "t" fails to read.
    /// </summary>
    public MessageKindConverter() : base(namingPolicy: null, allowIntegerValues: false) { }
}

// The single V1 envelope.
public sealed class Envelope
{
    /// <summary>
    /// The default of 1 covers envelopes built in code. JsonRequired makes deserialization fail
    /// when "v" is absent, so a missing version yields null from TryParse rather than this default.
    /// </summary>
    [JsonPropertyName("v")]
    [JsonRequired]
    public int V { get; set; } = 1;

    [JsonPropertyName("t")]
    [JsonRequired]
    public MessageKind T { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("m")]
    public string? M { get; set; }

    [JsonPropertyName("p")]
    public JsonObject? P { get; set; }

    [JsonPropertyName("ok")]
    public bool? Ok { get; set; }

    [JsonPropertyName("e")]
    public WireError? E { get; set; }

    [JsonPropertyName("seq")]
    public int? Seq { get; set; }

    public static Envelope Request(string id, string method, JsonObject? parameters = null) =>
        new() { T = MessageKind.Request, Id = id, M = method, P = parameters };

    public static Envelope Success(string id, JsonObject? result = null) =>
        new() { T = MessageKind.Response, Id = id, P = result, Ok = true };

    public static Envelope Failure(string id, WireError error) =>
        new() { T = MessageKind.Response, Id = id, Ok = false, E = error };

    public static Envelope Event(string method, int seq, JsonObject? parameters = null) =>
        new() { T = MessageKind.Event, M = method, P = parameters, Seq = seq };

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Wire.Options);

    /// <summary>null (never a throw) when <paramref name="json"/> is not an envelope.</summary>
    public static Envelope? TryParse(ReadOnlySpan<byte> json)
    {
        // A missing required member or an unreadable kind throws JsonException here, which becomes
        // null.
        try { return JsonSerializer.Deserialize<Envelope>(json, Wire.Options); }
        catch (JsonException) { return null; }
    }

    public ValidationFailure? Validate()
    {
        // The version is checked before anything kind-specific, and the first failing check is the
        // one reported; for example, a request lacking both id and m yields MissingId.
        if (!ProtocolVersion.Supported.Contains(V)) return ValidationFailure.UnsupportedVersion;
        switch (T)
        {
            case MessageKind.Request:
                if (Id is null) return ValidationFailure.MissingId;
                if (M is null) return ValidationFailure.MissingMethod;
                break;
            case MessageKind.Response:
                if (Id is null) return ValidationFailure.MissingId;
                if (Ok is null) return ValidationFailure.MissingOk;
                // Ok true needs no E, and nothing here rejects an error alongside true or a result
                // alongside false.
                if (Ok == false && E is null) return ValidationFailure.MissingError;
                break;
            case MessageKind.Event:
                if (M is null) return ValidationFailure.MissingMethod;
                if (Seq is null) return ValidationFailure.MissingSequence;
                break;
        }
        return null;
    }
}
