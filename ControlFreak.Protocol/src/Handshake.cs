/*
 * Runs one role's half of an ephemeral X25519 exchange. The constructor makes a fresh key and
 * nonce, whose base64url forms the caller sends. Complete then takes the peer's values and returns
 * a SecureChannel, together with the transcript the caller signs. In Complete, the peer's key and
 * nonce are decoded and length-checked, a secret is agreed, the transcript is hashed agent half
 * first, and two directional keys are derived. Each failure is raised as a HandshakeException
 * carrying its HandshakeFailure.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ControlFreak.Protocol;

public sealed class HandshakeException(HandshakeFailure failure) : Exception(null, null)
{
    public HandshakeFailure Failure { get; } = failure;
}

public sealed record HandshakeResult(SecureChannel Channel, byte[] Transcript);

/// <summary>
/// One role's side of the anonymous key agreement. Channel authentication is
/// outside this type: the identity signs
/// <see cref="HandshakeResult.Transcript"/>.
/// </summary>
public sealed class Handshake
{
    private readonly X25519PrivateKeyParameters _ephemeral;
    private readonly byte[] _ephemeralPublic;
    private readonly byte[] _nonce;

    public Handshake(HandshakeRole role) : this(
        role,
        new X25519PrivateKeyParameters(new SecureRandom()),
        CFSec.RandomNonce())
    { }

    // Lets the caller supply the ephemeral key and nonce.
    internal Handshake(HandshakeRole role, X25519PrivateKeyParameters ephemeral, byte[] nonce)
    {
        Role = role;
        _ephemeral = ephemeral;
        _ephemeralPublic = ephemeral.GeneratePublicKey().GetEncoded();
        _nonce = nonce;
    }

    public HandshakeRole Role { get; }
    public string EphemeralPublicBase64Url => Base64Url.Encode(_ephemeralPublic);
    public string NonceBase64Url => Base64Url.Encode(_nonce);

    /// <param name="peerProtocolVersions">The peer's hello.protocol list.</param>
    public HandshakeResult Complete(
        string peerEphemeralBase64Url, string peerNonceBase64Url,
        IEnumerable<int> peerProtocolVersions)
    {
        // Checked first, so a peer with no common version fails with that reason even if its key
        // or nonce is also bad.
        if (!peerProtocolVersions.Intersect(ProtocolVersion.Supported).Any())
            throw new HandshakeException(HandshakeFailure.NoCommonProtocolVersion);

        var peerEphemeral = Base64Url.TryDecode(peerEphemeralBase64Url);
        if (peerEphemeral is null || peerEphemeral.Length != 32)
            throw new HandshakeException(HandshakeFailure.MalformedKey);
        var peerNonce = Base64Url.TryDecode(peerNonceBase64Url);
        if (peerNonce is null || peerNonce.Length != CFSec.NonceLength)
            throw new HandshakeException(HandshakeFailure.MalformedNonce);

        // Agree returns null for a 32-byte key that fails agreement or yields the all-zero secret,
        // and this is reported as MalformedKey too.
        var secret = CFSec.Agree(_ephemeral, peerEphemeral)
            ?? throw new HandshakeException(HandshakeFailure.MalformedKey);

        // The transcript is always agent half first.
        var transcript = Role == HandshakeRole.Agent
            ? CFSec.Transcript(_ephemeralPublic, _nonce, peerEphemeral, peerNonce)
            : CFSec.Transcript(peerEphemeral, peerNonce, _ephemeralPublic, _nonce);
        var keys = CFSec.DeriveKeys(secret, transcript);

        // Each side sends with the key the other receives with: the agent sends on AgentToClient
        // and reads ClientToAgent, and the client does the reverse.
        var channel = Role == HandshakeRole.Agent
            ? new SecureChannel(sendKey: keys.AgentToClient, receiveKey: keys.ClientToAgent)
            : new SecureChannel(sendKey: keys.ClientToAgent, receiveKey: keys.AgentToClient);
        return new HandshakeResult(channel, transcript);
    }
}
