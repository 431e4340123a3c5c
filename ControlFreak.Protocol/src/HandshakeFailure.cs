namespace ControlFreak.Protocol;

/// <summary>
/// Reasons a handshake fails: bad key, bad nonce, or no shared version.
/// </summary>
public enum HandshakeFailure
{
    MalformedKey,
    MalformedNonce,
    NoCommonProtocolVersion
}
