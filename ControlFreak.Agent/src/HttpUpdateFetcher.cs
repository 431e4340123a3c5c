using ControlFreak.Agent.Updates;

namespace ControlFreak.Agent.Windows;

/// <summary>
/// Reads the published update page. The address is fixed, and only it: a page that
/// could redirect this is a page that decides what runs as this user.
/// </summary>
public sealed class HttpUpdateFetcher : IUpdateFetcher
    {
    /// <summary>Long enough for a dead line, short enough that a silent one cannot hold the front end forever.</summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Far more than the page needs, and still too little for it to be used to swamp memory.</summary>
    private const int MaxManifestBytes = 256 * 1024;

    private readonly HttpClient http;

    public HttpUpdateFetcher(HttpClient http) => this.http = http;

    public async Task<byte[]> FetchManifestAsync(CancellationToken stopping)
        {
        // Cancels on shutdown or after 30 seconds, whichever comes first.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        limit.CancelAfter(FetchTimeout);
        var cancellation = limit.Token;

        // Headers only, so the body is not buffered whole before the size check; the same deadline
        // still covers the read loop below.
        using var response = await http.GetAsync("https://downloads.example/updates/agent.json", HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();

        await using var body = await response.Content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int n;
        while ((n = await body.ReadAsync(chunk, cancellation)) > 0)
            {
            // Checked before the write, so the buffer never holds more than the cap; a body of
            // exactly 256 KiB still passes. The count is of bytes actually read, not of any
            // declared length.
            if (buffer.Length + n > MaxManifestBytes) throw new InvalidDataException("Manifest too large");
            buffer.Write(chunk, 0, n);
            }
        return buffer.ToArray();
    }

    /// <summary>The one client for the whole process: a client per poll is the classic way to run out of sockets.</summary>
    public static HttpClient CreateClient(string version)
        {
        var http = new HttpClient(new SocketsHttpHandler { UseCookies = false })
            {
            Timeout = Timeout.InfiniteTimeSpan // the poll and the download carry their own time limits
            };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"ControlFreakAgent/{version} (windows)");
        return http;
        }
    }
