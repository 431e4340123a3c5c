namespace ControlFreak.Protocol;

/// <summary>
/// Names the two sides of a handshake: the agent and the client.
/// </summary>
public enum HandshakeRole
{
    Agent,
    Client
}
