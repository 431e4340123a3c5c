using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ControlFreak.Protocol;

// The V1 cryptographic profile. BouncyCastle supplies X25519 and Ed25519,
// the runtime supplies everything else.
public static class CFSec
{
    /// <summary>
    /// Also the exact length Handshake.Complete demands of a peer nonce; 32 bytes travel as 43
    /// base64url characters.
    /// </summary>
    public const int NonceLength = 32;

    // Hashed ahead of the transcript parts.
    private static readonly byte[] TranscriptContext =
        "control-freak/v1/transcript"u8.ToArray();
    // Prefixed to every signed transcript, so the signature is bound to this use.
    private static readonly byte[] AuthContext =
        "control-freak/v1/auth"u8.ToArray();
    // HKDF info of the session keys.
    private static readonly byte[] KeyInfo =
        "control-freak/v1/keys"u8.ToArray();

    private const int KeyLength = 32;
    private const int SignatureLength = 64;

    /// <summary>
    /// SHA-256 of a fixed context followed by
    /// agentEphemeral ‖ agentNonce ‖ clientEphemeral ‖ clientNonce, raw bytes,
    /// the agent's half always first. Both sides sign it and use it as the
    /// HKDF salt.
    /// </summary>
    public static byte[] Transcript(
        ReadOnlySpan<byte> agentEphemeral, ReadOnlySpan<byte> agentNonce,
        ReadOnlySpan<byte> clientEphemeral, ReadOnlySpan<byte> clientNonce)
    {
        // Field order is fixed: both sides must hash identical bytes or signatures and keys will
        // not match.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(TranscriptContext);
        hash.AppendData(agentEphemeral);
        hash.AppendData(agentNonce);
        hash.AppendData(clientEphemeral);
        hash.AppendData(clientNonce);
        return hash.GetHashAndReset();
    }

    public sealed record SessionKeys(byte[] ClientToAgent, byte[] AgentToClient);

    public static SessionKeys DeriveKeys(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> transcript)
    {
        // 64 bytes in one HKDF call: the first 32 are client-to-agent, the last 32
        // agent-to-client. Swapping the halves breaks both roles at once.
        var material = new byte[KeyLength * 2];
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256, sharedSecret, material,
            salt: transcript, info: KeyInfo);
        return new SessionKeys(material[..KeyLength].ToArray(), material[KeyLength..].ToArray());
    }

    /// <summary>
    /// X25519 shared secret with a peer's raw 32-byte public key, or null when
    /// either is malformed or the peer returns the all-zero shared secret
    /// produced by a low-order public key.
    /// </summary>
    public static byte[]? Agree(X25519PrivateKeyParameters own, byte[] peerPublic)
    {
        // Checked before constructing the key parameters, so a wrong length yields null instead of
        // an exception.
        if (peerPublic.Length != 32) return null;
        var secret = new byte[32];
        try
        {
            var agreement = new X25519Agreement();
            agreement.Init(own);
            agreement.CalculateAgreement(new X25519PublicKeyParameters(peerPublic, 0), secret, 0);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return null;
        }

        // Do not rely on the binding rejecting this value: keep the contributory
        // check explicit in our protocol code.
        return secret.AsSpan().IndexOfAnyExcept((byte)0) >= 0 ? secret : null;
    }

    public static byte[] Sign(ReadOnlySpan<byte> transcript, Ed25519PrivateKeyParameters identity)
    {
        var payload = SignaturePayload(transcript);
        var signer = new Ed25519Signer();
        signer.Init(true, identity);
        signer.BlockUpdate(payload, 0, payload.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(
        ReadOnlySpan<byte> signature, ReadOnlySpan<byte> transcript, Ed25519PublicKeyParameters publicKey)
    {
        // A wrong-length signature is a plain false rather than reaching the verifier.
        if (signature.Length != SignatureLength) return false;
        var payload = SignaturePayload(transcript);
        var signer = new Ed25519Signer();
        signer.Init(false, publicKey);
        signer.BlockUpdate(payload, 0, payload.Length);
        return signer.VerifySignature(signature.ToArray());
    }

    /// <summary>
    /// The raw 32 bytes a `ed25519` pairing contract carries, as a key — null
    /// when they are not a valid key.
    /// </summary>
    public static Ed25519PublicKeyParameters? ParseSigningPublicKey(ReadOnlySpan<byte> raw)
    {
        if (raw.Length != 32) return null;
        try
        {
            // Copies the span because the parameter type takes an array.
            return new Ed25519PublicKeyParameters(raw.ToArray(), 0);
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, so a fingerprint is always 43 characters.
    /// </summary>
    public static string Fingerprint(Ed25519PublicKeyParameters publicKey) =>
        Base64Url.Encode(SHA256.HashData(publicKey.GetEncoded()));

    public static byte[] RandomNonce() => RandomNumberGenerator.GetBytes(NonceLength);

    private static byte[] SignaturePayload(ReadOnlySpan<byte> transcript)
    {
        // Signs context and transcript together, never the transcript alone.
        var payload = new byte[AuthContext.Length + transcript.Length];
        AuthContext.CopyTo(payload, 0);
        transcript.CopyTo(payload.AsSpan(AuthContext.Length));
        return payload;
    }
}
