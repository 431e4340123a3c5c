/*
 * Tests the protocol library: the exact JSON of each envelope kind, what parsing refuses, and what
 * validation reports as missing. A shared Connect helper completes an agent and a client handshake
 * against each other's halves, and the channel, signature and failure tests build on its results.
 * Framing, base64url and the handshake messages' wire names are checked against literal bytes and
 * JSON.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlFreak.Protocol;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace ControlFreak.Tests;

public class EnvelopeTests
{
    [Fact]
    public void EachKindTravelsUnderItsWireNameWithoutNullFields()
    {
        (Envelope Envelope, string Json)[] cases =
        [
            (Envelope.Request("1", "ping", new JsonObject { ["a"] = 1 }), """{"v":1,"t":"req","id":"1","m":"ping","p":{"a":1}}"""),
            (Envelope.Success("1"), """{"v":1,"t":"res","id":"1","ok":true}"""),
            (Envelope.Failure("2", new WireError(ErrorCode.Busy, "later")), """{"v":1,"t":"res","id":"2","ok":false,"e":{"code":"busy","msg":"later"}}"""),
            (Envelope.Event("tick", 3), """{"v":1,"t":"evt","m":"tick","seq":3}"""),
        ];
        // Each envelope must serialize to the exact JSON, with field order fixed and null fields
        // left out, then parse back, validate cleanly and serialize to the same JSON again.
        foreach (var (envelope, json) in cases)
        {
            Assert.Equal(json, Encoding.UTF8.GetString(envelope.ToBytes()));
            var parsed = Envelope.TryParse(envelope.ToBytes())!;
            Assert.Null(parsed.Validate());
            Assert.Equal(json, Encoding.UTF8.GetString(parsed.ToBytes()));
        }
    }

    /// <summary>
    /// TryParse refuses text that is not JSON, a non-string or unknown type, and a missing version;
    /// an unsupported version number is left for Validate.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{"v":1,"t":0,"id":"1","m":"x"}""")]
    [InlineData("""{"v":1,"t":"call","id":"1","m":"x"}""")]
    [InlineData("""{"t":"req","id":"1","m":"x"}""")]
    public void TryParseGivesNullForWhatIsNotAnEnvelope(string json) =>
        Assert.Null(Envelope.TryParse(Encoding.UTF8.GetBytes(json)));

    /// <summary>
    /// Requests need id and method, responses need id and ok plus an error when ok is false, and
    /// events need method and sequence; a version of 2 is reported before any field is checked.
    /// </summary>
    [Theory]
    [InlineData("""{"v":2,"t":"req"}""", ValidationFailure.UnsupportedVersion)]
    [InlineData("""{"v":1,"t":"req","m":"x"}""", ValidationFailure.MissingId)]
    [InlineData("""{"v":1,"t":"req","id":"1"}""", ValidationFailure.MissingMethod)]
    [InlineData("""{"v":1,"t":"res","ok":true}""", ValidationFailure.MissingId)]
    [InlineData("""{"v":1,"t":"res","id":"1"}""", ValidationFailure.MissingOk)]
    [InlineData("""{"v":1,"t":"res","id":"1","ok":false}""", ValidationFailure.MissingError)]
    [InlineData("""{"v":1,"t":"evt","seq":1}""", ValidationFailure.MissingMethod)]
    [InlineData("""{"v":1,"t":"evt","m":"x"}""", ValidationFailure.MissingSequence)]
    public void ValidateNamesWhatIsMissing(string json, ValidationFailure expected) =>
        Assert.Equal(expected, Envelope.TryParse(Encoding.UTF8.GetBytes(json))!.Validate());
}

public class SecureSessionTests
{
    private static (HandshakeResult Agent, HandshakeResult Client) Connect()
    {
        var agent = new Handshake(HandshakeRole.Agent);
        var client = new Handshake(HandshakeRole.Client);
        // Each side completes with the other's ephemeral key and nonce and offers only protocol
        // version 1.
        return (agent.Complete(client.EphemeralPublicBase64Url, client.NonceBase64Url, [1]),
            client.Complete(agent.EphemeralPublicBase64Url, agent.NonceBase64Url, [1]));
    }

    [Fact]
    public void BothSidesAgreeAndOpenWhatTheOtherSealed()
    {
        var (agent, client) = Connect();
        // Equal transcripts on both sides are what lets a signature made by the client be checked
        // by the agent.
        Assert.Equal(agent.Transcript, client.Transcript);
        // Seal returns a frame with a 4-byte length prefix, and Open takes what follows it;
        // sealing and opening must work in both directions.
        Assert.Equal("to client"u8.ToArray(), client.Channel.Open(agent.Channel.Seal("to client"u8).AsSpan(4)));
        Assert.Equal("to agent"u8.ToArray(), agent.Channel.Open(client.Channel.Seal("to agent"u8).AsSpan(4)));
    }

    [Fact]
    public void BadPeerHalvesFailWithTheirReason()
    {
        var peer = new Handshake(HandshakeRole.Client);
        // A fresh agent handshake for each case, so one failure cannot affect the next.
        HandshakeFailure Fail(string key, string nonce, int version) => Assert.Throws<HandshakeException>(
            () => new Handshake(HandshakeRole.Agent).Complete(key, nonce, [version])).Failure;

        // The peer offers only version 2, which the agent does not share.
        Assert.Equal(HandshakeFailure.NoCommonProtocolVersion, Fail(peer.EphemeralPublicBase64Url, peer.NonceBase64Url, 2));
        // A 31-byte key has the wrong length.
        Assert.Equal(HandshakeFailure.MalformedKey, Fail(Base64Url.Encode(new byte[31]), peer.NonceBase64Url, 1));
        Assert.Equal(HandshakeFailure.MalformedKey, Fail(Base64Url.Encode(new byte[32]), peer.NonceBase64Url, 1));
        // A 31-byte nonce is refused as malformed.
        Assert.Equal(HandshakeFailure.MalformedNonce, Fail(peer.EphemeralPublicBase64Url, Base64Url.Encode(new byte[31]), 1));
    }

    [Fact]
    public void SignatureHoldsOnlyForItsTranscriptAndKey()
    {
        var identity = new Ed25519PrivateKeyParameters(new SecureRandom());
        var transcript = Connect().Agent.Transcript;
        var signature = CFSec.Sign(transcript, identity);

        Assert.True(CFSec.Verify(signature, transcript, identity.GeneratePublicKey()));
        // A second Connect has new ephemeral keys and nonces, so its transcript differs and the
        // signature no longer holds.
        Assert.False(CFSec.Verify(signature, Connect().Agent.Transcript, identity.GeneratePublicKey()));
        Assert.False(CFSec.Verify(signature, transcript, new Ed25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey()));
        // Dropping the last byte of the 64-byte Ed25519 signature makes it fail verification
        // rather than throw.
        Assert.False(CFSec.Verify(signature[..63], transcript, identity.GeneratePublicKey()));
    }

    [Fact]
    public void ChannelRefusesTamperedOversizedAndShortFrames()
    {
        var (agent, client) = Connect();
        var frame = agent.Channel.Seal("genuine"u8);
        // Flipping the low bit of the last byte is enough to fail authentication.
        frame[^1] ^= 1;
        Assert.Equal(SecureChannelFailure.AuthenticationFailed,
            Assert.Throws<SecureChannelException>(() => client.Channel.Open(frame.AsSpan(4))).Failure);
        frame[^1] ^= 1;
        // Restored, the same frame opens, so a rejected frame does not spoil the channel for the
        // genuine one.
        Assert.Equal("genuine"u8.ToArray(), client.Channel.Open(frame.AsSpan(4)));

        Assert.Equal(SecureChannelFailure.FrameTooLarge,
            Assert.Throws<SecureChannelException>(() => agent.Channel.Seal(new byte[SecureChannel.MaxPayload + 1])).Failure);
        Assert.Equal(SecureChannelFailure.MalformedFrame,
            Assert.Throws<SecureChannelException>(() => client.Channel.Open(new byte[SecureChannel.Overhead])).Failure);
    }
}

public class EncodingTests
{
    [Fact]
    public void AccumulatorJoinsSplitFramesSplitsJoinedOnesAndRefusesOversizedPrefixes()
    {
        var frames = new FrameAccumulator();
        // The big-endian prefix 0,0,0,2 announces two bytes, but only 7 has arrived, so nothing is
        // drained yet.
        frames.Append([0, 0, 0, 2, 7]);
        Assert.Empty(frames.Drain());
        // 8 completes the first frame, and 0,0,0,1,9 is a whole second frame, so one Drain returns
        // both in order.
        frames.Append([8, 0, 0, 0, 1, 9]);
        Assert.Equal([[7, 8], [9]], frames.Drain());

        var limited = new FrameAccumulator(maxFrame: 8);
        // The prefix announces 9 bytes against a limit of 8, so Drain refuses it before any
        // payload arrives.
        limited.Append([0, 0, 0, 9]);
        Assert.Equal(SecureChannelFailure.FrameTooLarge, Assert.Throws<SecureChannelException>(() => limited.Drain()).Failure);
    }

    [Fact]
    public void Base64UrlWritesTheUrlAlphabetAndReadsBoth()
    {
        byte[] data = [0xfb, 0xff];
        // Standard Base64 gives "+/8="; the URL alphabet uses - and _ in place of + and /, and the
        // padding is dropped.
        Assert.Equal("-_8", Base64Url.Encode(data));
        Assert.Equal(data, Base64Url.TryDecode("-_8"));
        Assert.Equal(data, Base64Url.TryDecode("+/8="));
        // Five characters cannot be a valid Base64 length, and "!" belongs to neither alphabet.
        Assert.Null(Base64Url.TryDecode("abcde"));
        Assert.Null(Base64Url.TryDecode("ab!d"));
    }

    [Fact]
    public void HandshakeMessagesCarryTheWireNames()
    {
        var hello = JsonSerializer.Deserialize<SecHello>("""{"ephPub":"a","nonce":"b","pairing":true}""", Wire.Options)!;
        Assert.Equal(ProtocolVersion.Supported, hello.ProtocolVersions);
        // An absent protocol field defaults to ProtocolVersion.Supported and is written under the
        // name "protocol", which ends up before "pairing".
        Assert.Equal("""{"ephPub":"a","nonce":"b","protocol":[1],"pairing":true}""", JsonSerializer.Serialize(hello, Wire.Options));

        var auth = new SecAuth { EphPub = "a", Nonce = "b", Client = new ClientIdentity { Name = "n", App = "p", Os = "o" }, ProtocolVersions = [1] };
        // The null signature is left out of the JSON.
        Assert.Equal("""{"ephPub":"a","nonce":"b","client":{"name":"n","app":"p","os":"o"},"protocol":[1]}""",
            JsonSerializer.Serialize(auth, Wire.Options));

        // The descriptor's four arguments map in order to name, version, platform and os.
        Assert.Equal("""{"name":"a","version":"1.0.0","platform":"windows","os":"10"}""",
            new AgentDescriptor("a", "1.0.0", "windows", "10").ToJson().ToJsonString());
    }
}
