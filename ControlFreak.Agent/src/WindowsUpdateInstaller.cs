using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using ControlFreak.Agent.Updates;

namespace ControlFreak.Agent.Windows;

/// <summary>
/// Downloads and stages an update. Replacing the files is left to the new version, which does it once
/// this process has exited — the one thing Windows will not let it do to a running file.
/// </summary>
public sealed class WindowsUpdateInstaller : IUpdateInstaller
    {
    /// <summary>A stream that has stopped moving is dead however long it holds the connection open.</summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    private const string DownloadName = "download.zip";
    private const string UnpackedName = "app";

    private readonly HttpClient http;
    private readonly string updateRoot;
    private readonly string installDirectory;
    private readonly int processId;

    public WindowsUpdateInstaller(HttpClient http, string updateRoot, string installDirectory, int processId)
        {
        this.http = http;
        this.updateRoot = updateRoot;
        this.installDirectory = installDirectory;
        this.processId = processId;
        }

    private string FolderFor(UpdateOffer offer) => Path.Combine(updateRoot, offer.Version.ToString());

    public async Task<string> DownloadAsync(UpdateOffer offer, IProgress<double> progress, CancellationToken cancellation)
        {
        if (offer.Url.Scheme != Uri.UriSchemeHttps)
            throw new UpdateFailedException("the download address is not secure");

        var folder = FolderFor(offer);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);

        var target = Path.Combine(folder, DownloadName);

        using var response = await http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();

        // Check the size the server announces, and stop at the manifest's figure whatever the server sends.
        if (response.Content.Headers.ContentLength is { } length && length != offer.Size)
            throw new UpdateFailedException("the download did not match the published update");

        await using var body = await response.Content.ReadAsStreamAsync(cancellation);
        await using var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);

        var buffer = new byte[81920];
        long total = 0;
        while (true)
            {
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            stall.CancelAfter(StallTimeout);

            int read = await body.ReadAsync(buffer, stall.Token);
            if (read == 0) break;

            total += read;
            if (total > offer.Size) throw new UpdateFailedException("the download did not match the published update");

            await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
            progress.Report((double)total / offer.Size);
            }

        if (total != offer.Size) throw new UpdateFailedException("the download did not match the published update");
        return target;
        }

    public Task<string> PrepareAsync(UpdateOffer offer, string download, CancellationToken cancellation) =>
        Task.Run(() => Prepare(offer, download), cancellation);

    private string Prepare(UpdateOffer offer, string download)
        {
        var unpacked = Path.Combine(FolderFor(offer), UnpackedName);
        ZipFile.ExtractToDirectory(download, unpacked, overwriteFiles: false);

        var agent = ReplacePlan.LocateAgent(
            Directory.EnumerateFiles(unpacked, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(unpacked, file)));
        if (agent == null)
            throw new UpdateFailedException("the update has no Control Freak agent in it");

        var prepared = Path.Combine(unpacked, agent);

        // Never trust that the new build is the one the page said it was.
        var reported = AgentVersion.TryParse(
            FileVersionInfo.GetVersionInfo(Path.Combine(prepared, "ControlFreakAgent.exe")).ProductVersion);
        if (reported == null || reported != offer.Version)
            throw new UpdateFailedException("the new version reports " + (reported?.ToString() ?? "no version"));

        return prepared;
        }

    /// <summary><c>UseShellExecute = false</c> with the arguments on <c>ArgumentList</c> is the shape a file
    /// name built from downloaded text cannot turn into something else — which is the whole risk here.</summary>
    public void Launch(string prepared)
        {
        var start = new ProcessStartInfo(Path.Combine(prepared, "ControlFreakAgent.exe"))
            {
            UseShellExecute = false,
            WorkingDirectory = prepared
            };
        start.ArgumentList.Add("--replace");
        start.ArgumentList.Add(processId.ToString(CultureInfo.InvariantCulture));
        start.ArgumentList.Add(installDirectory);
        try
            {
            using (Process.Start(start) ?? throw new UpdateFailedException("the new version could not be started"))
                {
                // Starting it is all that matters here: we exit as soon as this returns.
                }
            }
        catch (System.ComponentModel.Win32Exception)
            {
            throw new UpdateFailedException("the new version could not be started");
            }
        }

    /// <summary>Removes what was downloaded for <paramref name="offer"/>. Best effort: a folder left behind is
    /// harmless and <see cref="DownloadAsync"/> clears it before it is used again.</summary>
    public void Discard(UpdateOffer offer)
        {
        try
            {
            var folder = FolderFor(offer);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
