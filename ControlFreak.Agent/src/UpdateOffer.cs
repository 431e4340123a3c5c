using System.Text.Json;
using System.Text.Json.Nodes;

namespace ControlFreak.Agent.Updates;

/// <summary>Where the update page comes from; the fixed address is the implementation's business.</summary>
public interface IUpdateFetcher
    {
    Task<byte[]> FetchManifestAsync(CancellationToken stopping);
    }

/// <summary>The steps from an offer to a running new version, each of which can fail on its own.</summary>
public interface IUpdateInstaller
    {
    Task<string> DownloadAsync(UpdateOffer offer, IProgress<double> progress, CancellationToken cancellation);
    Task<string> PrepareAsync(UpdateOffer offer, string download, CancellationToken cancellation);
    void Launch(string prepared);
    void Discard(UpdateOffer offer);
    }

/// <summary>An update that could not be had; its message is what the user is told.</summary>
public sealed class UpdateFailedException(string message) : Exception(message);

/// <summary>What the update page offers: the version, where to get it and how many bytes it is.</summary>
public sealed record UpdateOffer(AgentVersion Version, Uri Url, long Size)
    {
    /// <summary>Anything but the one object shape is refused, so a broken page cannot start a download.</summary>
    public static UpdateOffer Parse(byte[] manifest)
        {
        try
            {
            if (JsonNode.Parse(manifest) is JsonObject page
                && AgentVersion.TryParse(page["version"]?.GetValue<string>()) is { } version
                && Uri.TryCreate(page["url"]?.GetValue<string>(), UriKind.Absolute, out var url)
                && page["size"]?.GetValue<long>() is { } size)
                return new UpdateOffer(version, url, size);
            }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
            {
            }
        throw new UpdateFailedException("the update page could not be read");
        }
    }
