/*
 * Defines the JSON fields of an authentication message and a channel that encrypts and decrypts
 * framed messages with ChaCha20-Poly1305. Each direction has its own key and its own counter, and
 * the counter serves as the nonce. Seal and Open must be called in the same order on both ends,
 * because a frame opens only under the counter it was sealed with. Every failure surfaces as a
 * SecureChannelException that carries a SecureChannelFailure reason.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ControlFreak.Protocol;

/// <summary>
/// EphPub, Nonce, Client and ProtocolVersions are required, while DeviceId and Sig may be null. All
/// values are kept as strings or ints, just as they appear in the JSON.
/// </summary>
public sealed class SecAuth
{
    [JsonPropertyName("ephPub")]
    public required string EphPub { get; init; }

    [JsonPropertyName("nonce")]
    public required string Nonce { get; init; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("sig")]
    public string? Sig { get; init; }

    [JsonPropertyName("client")]
    public required ClientIdentity Client { get; init; }

    [JsonPropertyName("protocol")]
    public required int[] ProtocolVersions { get; init; }
}

public sealed class ClientIdentity
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("app")]
    public required string App { get; init; }

    [JsonPropertyName("os")]
    public required string Os { get; init; }
}

public enum SecureChannelFailure
{
    AuthenticationFailed,
    FrameTooLarge,
    CounterExhausted,
    MalformedFrame
}

public sealed class SecureChannelException(SecureChannelFailure failure) : Exception(null, null)
{
    public SecureChannelFailure Failure { get; } = failure;
}

public sealed class SecureChannel : IDisposable
{
    public const int MaxPayload = 256 * 1024;
    public const int Overhead = 16;
    /// <summary>
    /// 4 + 262144 + 16 = 262164 bytes: the length prefix, the largest plaintext and the tag.
    /// </summary>
    public const int MaxFrame = 4 + MaxPayload + Overhead;

    private const int NonceSize = 12;
    private const int TagBits = 128;

    private readonly KeyParameter _sendKey;
    private readonly KeyParameter _receiveKey;
    private ulong _sendCounter;
    private ulong _receiveCounter;

    /// <summary>
    /// Both keys must be exactly 32 bytes. Both counters start at zero.
    /// </summary>
    public SecureChannel(byte[] sendKey, byte[] receiveKey)
    {
        if (sendKey.Length != 32 || receiveKey.Length != 32)
        {
            throw new ArgumentException("Keys must be 32 bytes");
        }
        _sendKey = new KeyParameter(sendKey);
        _receiveKey = new KeyParameter(receiveKey);
    }

    /// <summary>
    /// Code in the same assembly can move this counter, and the next Seal then uses the new value
    /// as its nonce.
    /// </summary>
    internal ulong SendCounter
    {
        get => _sendCounter;
        set => _sendCounter = value;
    }

    internal ulong ReceiveCounter
    {
        get => _receiveCounter;
        set => _receiveCounter = value;
    }

    public byte[] Seal(ReadOnlySpan<byte> plaintext)
    {
        if (plaintext.Length > MaxPayload)
        {
            throw new SecureChannelException(SecureChannelFailure.FrameTooLarge);
        }
        // ulong.MaxValue is never used as a nonce, so the counter cannot wrap around and repeat an
        // earlier nonce.
        if (_sendCounter == ulong.MaxValue)
        {
            throw new SecureChannelException(SecureChannelFailure.CounterExhausted);
        }

        var output = new byte[4 + plaintext.Length + Overhead];
        // The prefix counts the ciphertext and the tag but not itself. For a 10-byte plaintext the
        // prefix is 26 and the output is 30 bytes.
        BinaryPrimitives.WriteUInt32BigEndian(output, (uint)(plaintext.Length + Overhead));

        var cipher = Cipher(forEncryption: true, _sendKey, _sendCounter);
        var written = cipher.ProcessBytes(plaintext, output.AsSpan(4));
        cipher.DoFinal(output.AsSpan(4 + written));
        // The counter advances only after a frame is fully sealed.
        _sendCounter++;
        return output;
    }

    /// <summary>
    /// Expects the body without the 4-byte prefix: the ciphertext followed by the 16-byte tag.
    /// </summary>
    public byte[] Open(ReadOnlySpan<byte> frameBody)
    {
        // A body of 16 bytes or fewer is rejected before any decryption.
        if (frameBody.Length <= Overhead)
        {
            throw new SecureChannelException(SecureChannelFailure.MalformedFrame);
        }
        if (_receiveCounter == ulong.MaxValue)
        {
            throw new SecureChannelException(SecureChannelFailure.CounterExhausted);
        }

        var plaintext = new byte[frameBody.Length - Overhead];
        try
        {
            var cipher = Cipher(forEncryption: false, _receiveKey, _receiveCounter);
            var written = cipher.ProcessBytes(frameBody, plaintext);
            cipher.DoFinal(plaintext.AsSpan(written));
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
        {
            throw new SecureChannelException(SecureChannelFailure.AuthenticationFailed);
        }

        // The counter advances only once the tag verifies. After a failed frame, the next frame is
        // tried with the same nonce.
        _receiveCounter++;
        return plaintext;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// The 12-byte nonce is four zero bytes followed by the counter in little-endian. A counter of
    /// 1 gives 00 00 00 00 01 00 00 00 00 00 00 00.
    /// </summary>
    private static ChaCha20Poly1305 Cipher(bool forEncryption, KeyParameter key, ulong counter)
    {
        var nonce = new byte[NonceSize];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), counter);
        var cipher = new ChaCha20Poly1305();
        cipher.Init(forEncryption, new AeadParameters(key, TagBits, nonce));
        return cipher;
    }
}
