// Both ends of one connection in one process: the handshake, the client's signature, then one
// request and its reply through the encrypted channel.
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlFreak.Protocol;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

// The client's identity key; the agent knows its public half from pairing.
var identity = new Ed25519PrivateKeyParameters(new SecureRandom());
// The agent verifies the client's signature against this public half alone, just as it would
// against the key stored at pairing.
var pairedClient = identity.GeneratePublicKey();

// The agent speaks first: its hello carries its ephemeral public key and nonce for the client to
// complete against.
var agent = new Handshake(HandshakeRole.Agent);
var helloJson = JsonSerializer.Serialize(
    new SecHello { EphPub = agent.EphemeralPublicBase64Url, Nonce = agent.NonceBase64Url, Pairing = false },
    Wire.Options);
Console.WriteLine($"agent  -> hello {helloJson}");

var hello = JsonSerializer.Deserialize<SecHello>(helloJson, Wire.Options)!;
var client = new Handshake(HandshakeRole.Client);
// The client completes from the agent's half and gets the transcript it signs and the channel it
// seals with.
var clientSide = client.Complete(hello.EphPub, hello.Nonce, hello.ProtocolVersions);
var authJson = JsonSerializer.Serialize(new SecAuth
{
    EphPub = client.EphemeralPublicBase64Url,
    Nonce = client.NonceBase64Url,
    Sig = Base64Url.Encode(CFSec.Sign(clientSide.Transcript, identity)),
    Client = new ClientIdentity { Name = "Example", App = "example", Os = Environment.OSVersion.Platform.ToString() },
    ProtocolVersions = [.. ProtocolVersion.Supported],
}, Wire.Options);
Console.WriteLine($"client -> auth {authJson}");

var auth = JsonSerializer.Deserialize<SecAuth>(authJson, Wire.Options)!;
// Both completions produce equal transcripts, so the agent can check the client's signature
// against its own copy.
var agentSide = agent.Complete(auth.EphPub, auth.Nonce, auth.ProtocolVersions);
// A missing or undecodable signature becomes an empty array, which fails verification instead of
// throwing.
if (!CFSec.Verify(Base64Url.TryDecode(auth.Sig ?? "") ?? [], agentSide.Transcript, pairedClient))
{
    Console.WriteLine("agent: the signature does not verify");
    return 1;
}
Console.WriteLine($"agent: client {CFSec.Fingerprint(pairedClient)} verified");

// The sealed frame starts with a 4-byte length prefix, which the accumulator reads to know where
// the frame ends.
var sealedRequest = clientSide.Channel.Seal(Envelope.Request("1", "ping", new JsonObject { ["text"] = "hello" }).ToBytes());
Console.WriteLine($"client -> {sealedRequest.Length} sealed bytes");

// The bytes arrive in two pieces, as a stream may deliver them.
var frames = new FrameAccumulator();
frames.Append(sealedRequest.AsSpan(0, 10));
// The first 10 bytes hold the prefix but not the whole frame, so nothing can be drained yet.
Console.WriteLine($"agent: {frames.Drain().Count} frames after the first 10 bytes");
frames.Append(sealedRequest.AsSpan(10));
// Single throws unless exactly one complete frame was drained.
var request = Envelope.TryParse(agentSide.Channel.Open(frames.Drain().Single()));
if (request is null || request.Validate() is not null)
{
    Console.WriteLine("agent: the request is not valid");
    return 1;
}
Console.WriteLine($"agent: request {request.Id} {request.M} {request.P?.ToJsonString()}");

// The reply echoes the request's parameters; the node is cloned because a System.Text.Json node
// can belong to only one parent.
var sealedReply = agentSide.Channel.Seal(Envelope.Success(request.Id!, request.P?.DeepClone().AsObject()).ToBytes());
// The whole reply is already in hand, so the 4-byte prefix is skipped directly instead of going
// through an accumulator.
var reply = clientSide.Channel.Open(sealedReply.AsSpan(4));
Console.WriteLine($"client: reply {System.Text.Encoding.UTF8.GetString(reply)}");
return 0;
