namespace ControlFreak.Agent.Updates;

/// <summary>One update check: fetch the page, and install what it offers only when it is newer than this build.</summary>
public sealed class Updater(IUpdateFetcher fetcher, IUpdateInstaller installer, AgentVersion running, TextWriter log)
    {
    /// <summary>Throws what went wrong; a failed update leaves no download behind.</summary>
    public async Task CheckAsync(CancellationToken cancellation)
        {
        var offer = UpdateOffer.Parse(await fetcher.FetchManifestAsync(cancellation));
        if (offer.Version.CompareTo(running) <= 0)
            {
            log.WriteLine($"The agent is up to date ({running}).");
            return;
            }

        log.WriteLine($"Installing version {offer.Version}.");
        try
            {
            var download = await installer.DownloadAsync(offer, new TenthsProgress(log), cancellation);
            installer.Launch(await installer.PrepareAsync(offer, download, cancellation));
            }
        catch (UpdateFailedException)
            {
            installer.Discard(offer);
            throw;
            }
        }

    /// <summary>Written as it is reported, unlike <see cref="Progress{T}"/>, so every line comes before the launch.</summary>
    private sealed class TenthsProgress(TextWriter log) : IProgress<double>
        {
        private int shown;

        public void Report(double value)
            {
            var tenths = (int)(value * 10);
            if (tenths <= shown) return;
            shown = tenths;
            log.WriteLine($"Downloaded {tenths * 10}%");
            }
        }
    }
