/*
 * Tests the update path end to end against an in-memory HTTP handler that serves fixed pages and
 * records every address requested. The update tests build a real zip holding the test assembly as
 * the agent, then drive Updater or WindowsUpdateInstaller through download, prepare, launch and
 * discard, checking messages, requests and leftover folders. Further tests cover ReplacePlan's
 * copying and agent lookup, AgentVersion parsing and ordering, and brightness stepping against the
 * panel file that WMI_PANEL_FILE names. Each test gets its own temporary root folder.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using ControlFreak.Agent;
using ControlFreak.Agent.Updates;
using ControlFreak.Agent.Windows;
using Xunit;

namespace ControlFreak.Tests;

/// <summary>Stands in for the update server: the pages it holds, by address, and every address asked.</summary>
internal sealed class UpdateServer(Dictionary<string, byte[]> pages) : HttpMessageHandler
    {
    /// <summary>
    /// Filled in request order, so tests can assert both which addresses were fetched and in what
    /// sequence.
    /// </summary>
    public List<string> Asked { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
        Asked.Add(request.RequestUri!.ToString());
        // Lookup is by the full absolute address string; any address not registered gets a 404.
        return Task.FromResult(pages.TryGetValue(request.RequestUri.ToString(), out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

public class UpdateTests
    {
    private const string ManifestAddress = "https://downloads.example/updates/agent.json";
    private const string ZipAddress = "https://downloads.example/updates/agent.zip";
    private static readonly string BuiltAgent = typeof(Updater).Assembly.Location;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh temporary folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    /// <summary>A zip with the built agent, as ControlFreakAgent.exe, in the nested folder the server's updates use.</summary>
    private static byte[] Zip(string agentName = "ControlFreakAgent.exe")
        {
        using var buffer = new MemoryStream();
        // Disposing the archive before ToArray writes the zip's central directory; read earlier,
        // the buffer would not be a complete zip.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(BuiltAgent, "ControlFreakAgent/" + agentName);
        return buffer.ToArray();
        }

    /// <summary>
    /// With $$ the single braces stay literal JSON and only {{ }} interpolates.
    /// </summary>
    private static byte[] Manifest(string version, string url, long size) =>
        Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","url":"{{url}}","size":{{size}}}""");

    private (Updater Updater, UpdateServer Server, StringWriter Log) Agent(string running, byte[] zip)
        {
        // The manifest always offers 1.0.0 with a size equal to the zip's length, so the running
        // version alone decides whether an install starts.
        var server = new UpdateServer(new()
            {
            [ManifestAddress] = Manifest("1.0.0", ZipAddress, zip.Length),
            [ZipAddress] = zip,
            });
        var http = new HttpClient(server);
        var log = new StringWriter();
        // The process id 42 is passed through to the launch arguments, as the launch test below
        // shows.
        var installer = new WindowsUpdateInstaller(http, Path.Combine(root, "updates"), Path.Combine(root, "install"), 42);
        return (new Updater(new HttpUpdateFetcher(http), installer, AgentVersion.TryParse(running)!, log), server, log);
        }

    [Fact]
    public async Task NewerVersionIsDownloadedPreparedAndLaunchedOrDiscarded()
        {
        // 0.9.0 is older than the offered 1.0.0, so the download and prepare steps run.
        var (updater, server, log) = Agent("0.9.0", Zip());

        // The staged agent is a .NET assembly, not a Windows executable: here it cannot be started.
        var failure = await Assert.ThrowsAsync<UpdateFailedException>(() => updater.CheckAsync(CancellationToken.None));

        // The failure comes from launching, after the download and prepare steps have both
        // succeeded.
        Assert.Equal("the new version could not be started", failure.Message);
        // Exactly two requests, the manifest and then the zip, each fetched once.
        Assert.Equal([ManifestAddress, ZipAddress], server.Asked);
        Assert.Contains("Installing version 1.0.0.", log.ToString());
        // TenthsProgress writes each new tenth straight to the log, so the full download has
        // reached the log before CheckAsync throws.
        Assert.Contains("Downloaded 100%", log.ToString());
        // Because the failure was an UpdateFailedException, Discard ran and the staged 1.0.0
        // folder is gone.
        Assert.False(Directory.Exists(Path.Combine(root, "updates", "1.0.0")));
        }

    [Fact]
    public async Task SameVersionIsUpToDate()
        {
        var (updater, server, log) = Agent("1.0.0", Zip());
        await updater.CheckAsync(CancellationToken.None);
        // Equal versions compare as 0, so only the manifest is fetched and nothing is downloaded.
        Assert.Equal([ManifestAddress], server.Asked);
        Assert.Equal("The agent is up to date (1.0.0).", log.ToString().Trim());
        }

    [Fact]
    public async Task OversizedManifestIsRefused()
        {
        // One byte over 256 KiB; the fetcher refuses it with InvalidDataException rather than
        // UpdateFailedException.
        var fetcher = new HttpUpdateFetcher(new HttpClient(new UpdateServer(new() { [ManifestAddress] = new byte[256 * 1024 + 1] })));
        await Assert.ThrowsAsync<InvalidDataException>(() => fetcher.FetchManifestAsync(CancellationToken.None));
        }

    /// <summary>
    /// Rejected in turn: text that is not JSON, an array instead of an object, a two-part version,
    /// and a size given as a string.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""["1.1.0"]""")]
    [InlineData("""{"version":"1.1","url":"https://downloads.example/a.zip","size":1}""")]
    [InlineData("""{"version":"1.1.0","url":"https://downloads.example/a.zip","size":"1"}""")]
    public void BadManifestFails(string manifest) =>
        Assert.Throws<UpdateFailedException>(() => UpdateOffer.Parse(Encoding.UTF8.GetBytes(manifest)));

    /// <summary>
    /// The first row passes; each later row changes one thing from it: a plain http address, a
    /// declared size one byte larger than the zip, the agent under another file name, or an offered
    /// version that differs from the one the packed assembly reports.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", ZipAddress, 0, "ControlFreakAgent.exe", null)]
    [InlineData("1.0.0", "http://downloads.example/updates/agent.zip", 0, "ControlFreakAgent.exe", "the download address is not secure")]
    [InlineData("1.0.0", ZipAddress, 1, "ControlFreakAgent.exe", "the download did not match the published update")]
    [InlineData("1.0.0", ZipAddress, 0, "Other.exe", "the update has no Control Freak agent in it")]
    [InlineData("2.0.0", ZipAddress, 0, "ControlFreakAgent.exe", "the new version reports 1.0.0")]
    public async Task DownloadAndPrepareCheckWhatArrives(string version, string url, int extraSize, string agentName, string? failure)
        {
        var zip = Zip(agentName);
        var installer = new WindowsUpdateInstaller(
            new HttpClient(new UpdateServer(new() { [url] = zip })), root, Path.Combine(root, "install"), 42);
        // extraSize makes the declared size differ from the bytes actually served.
        var offer = new UpdateOffer(AgentVersion.TryParse(version)!, new Uri(url), zip.Length + extraSize);

        // Runs the download and then the prepare step on the downloaded file, just as CheckAsync
        // does.
        async Task<string> Install() => await installer.PrepareAsync(offer, await installer.DownloadAsync(offer, new Progress<double>(), CancellationToken.None), CancellationToken.None);

        // Here the installer stages directly under root, so a prepared path ends in the zip's
        // nested ControlFreakAgent folder inside the version folder.
        if (failure == null)
            Assert.Equal(Path.Combine(root, "1.0.0", "app", "ControlFreakAgent"), await Install());
        else
            Assert.Equal(failure, (await Assert.ThrowsAsync<UpdateFailedException>(Install)).Message);
        }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task LaunchStartsTheStagedAgentToReplaceThisOne()
        {
        var agent = Path.Combine(root, "ControlFreakAgent.exe");
        // The script writes its arguments to a temporary file and then renames it, so the test
        // never reads a half-written file.
        File.WriteAllText(agent, "#!/bin/sh\necho \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.arguments\"\n");
        File.SetUnixFileMode(agent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // Launch starts the ControlFreakAgent.exe in the given folder with `--replace`, the
        // process id and the install directory.
        new WindowsUpdateInstaller(new HttpClient(), root, "/opt/agent", 42).Launch(root);

        var arguments = agent + ".arguments";
        // The launched process runs on its own, so the test polls up to 100 times at 100 ms, about
        // ten seconds, for its output.
        for (var wait = 0; wait < 100 && !File.Exists(arguments); wait++) await Task.Delay(100);
        Assert.Equal("--replace 42 /opt/agent", File.ReadAllText(arguments).Trim());
        }

    [Fact]
    public void ReplaceCopiesTheStagedFilesOnceTheOldAgentHasExited()
        {
        // Creating staged/lib makes both folders at once; Parent gives back the staged folder.
        var staged = Directory.CreateDirectory(Path.Combine(root, "staged", "lib")).Parent!.FullName;
        File.WriteAllText(Path.Combine(staged, "agent"), "new");
        File.WriteAllText(Path.Combine(staged, "lib", "part"), "new part");
        var install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "agent"), "old");
        // A real process that exits after about a second, so Replace has something to wait for.
        using var old = System.Diagnostics.Process.Start("sleep", "1");

        ReplacePlan.Replace(old.Id, install, staged);

        // The old process has exited by the time Replace returns, which shows it waited before
        // copying.
        Assert.True(old.HasExited);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "agent")));
        // The lib subfolder is created under the install folder, so the relative layout is kept.
        Assert.Equal("new part", File.ReadAllText(Path.Combine(install, "lib", "part")));
        }

    [Fact]
    public void LocateAgentTakesTheShallowestFolder()
        {
        // "a/b/ControlFreakAgent.exe" splits into 3 segments and "a/ControlFreakAgent.exe" into 2,
        // so the shallower "a" wins and the readme is ignored.
        Assert.Equal("a", ReplacePlan.LocateAgent(["a/b/ControlFreakAgent.exe", "readme", "a/ControlFreakAgent.exe"]));
        // A bare file name is one segment, and its directory name is the empty string.
        Assert.Equal("", ReplacePlan.LocateAgent(["ControlFreakAgent.exe", "a/ControlFreakAgent.exe"]));
        // The file name must match exactly, so a .dll of the same name is not taken.
        Assert.Null(ReplacePlan.LocateAgent(["a/ControlFreakAgent.dll"]));
        }

    [Fact]
    public void AgentVersionParsesOnlyThreeNumbersAndOrdersByNumber()
        {
        Assert.Equal("1.10.0", AgentVersion.TryParse("1.10.0")!.ToString());
        Assert.True(AgentVersion.TryParse("1.2.3") == AgentVersion.TryParse("1.2.3"));
        // The parts compare as numbers, so a minor of 10 beats 9, where a string comparison would
        // put "1.10.0" first.
        Assert.True(AgentVersion.TryParse("1.10.0")!.CompareTo(AgentVersion.TryParse("1.9.9")) > 0);
        Assert.True(AgentVersion.TryParse("1.0.0")!.CompareTo(AgentVersion.TryParse("2.0.0")) < 0);
        foreach (var text in new[] { null, "", "1.2", "1.2.3.4", "1.x.3", "-1.2.3", "1.2.3-beta" })
            Assert.Null(AgentVersion.TryParse(text));
        }
    }

public class BrightnessTests
    {
    [Fact]
    public async Task StepsThePanelWithinZeroToHundred()
        {
        var panel = Path.GetTempFileName();
        File.WriteAllText(panel, "50");
        // The brightness level is read from and written to this file as text, starting at 50.
        Environment.SetEnvironmentVariable("WMI_PANEL_FILE", panel);
        IBrightnessControls controls = WmiBrightnessControls.TryCreate()!;

        await controls.StepAsync(10);
        Assert.Equal("60", File.ReadAllText(panel));
        // 60 plus 100 is clamped down to 100.
        await controls.StepAsync(100);
        Assert.Equal("100", File.ReadAllText(panel));
        // 100 minus 300 is clamped up to 0.
        await controls.StepAsync(-300);
        Assert.Equal("0", File.ReadAllText(panel));
        // The sum is taken as long, so adding int.MaxValue clamps to 100 instead of wrapping
        // negative.
        Assert.Equal(100, BrightnessLevel.Step(50, int.MaxValue));

        File.Delete(panel);
        // With the panel file gone no display is found, and TryCreate is expected to return null.
        Assert.Null(WmiBrightnessControls.TryCreate());
        }
    }
