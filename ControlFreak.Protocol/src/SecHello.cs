/*
 * The JSON hello with a side's ephemeral key and nonce as strings, its protocol versions and a
 * pairing flag; only the protocol list has a default.
 */
using System.Text.Json.Serialization;

namespace ControlFreak.Protocol;

public sealed class SecHello
{
    [JsonPropertyName("ephPub")]
    public required string EphPub { get; init; }

    [JsonPropertyName("nonce")]
    public required string Nonce { get; init; }

    [JsonPropertyName("protocol")]
    public int[] ProtocolVersions { get; init; } = [.. ProtocolVersion.Supported];

    [JsonPropertyName("pairing")]
    public required bool Pairing { get; init; }
}
