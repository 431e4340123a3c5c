using System.Text.Json.Nodes;

namespace ControlFreak.Protocol;

/// <summary>What the agent is, sent inside the handshake.</summary>
public sealed record AgentDescriptor(string Name, string Version, string Platform, string Os)
{
    /// <summary>
    /// Keys are the wire field names, so renaming one changes what the handshake carries.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["version"] = Version,
        ["platform"] = Platform,
        ["os"] = Os,
    };
}
