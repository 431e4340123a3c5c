/*
 * Message kinds, written in JSON as req, res and evt through the MessageKindConverter attribute.
 */
using System.Text.Json.Serialization;

namespace ControlFreak.Protocol;

[JsonConverter(typeof(MessageKindConverter))]
public enum MessageKind
{
    [JsonStringEnumMemberName("req")]
    Request,

    [JsonStringEnumMemberName("res")]
    Response,

    [JsonStringEnumMemberName("evt")]
    Event
}
