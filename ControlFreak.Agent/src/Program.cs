/*
 * Runs one of three commands picked from the arguments: an update check and install, a brightness
 * step, or the `--replace` step that copies a staged update over an installed agent. Each returns
 * 0 on success and 1 when the action fails, and any other arguments print the usage and return 2.
 * For an update, one HttpClient is shared by the manifest fetcher and the installer, and both are
 * handed to Updater together with this build's own version.
 */
using System.Globalization;
using System.Reflection;
using ControlFreak.Agent;
using ControlFreak.Agent.Updates;
using ControlFreak.Agent.Windows;
using ControlFreak.Protocol;

switch (args)
    {
    case ["update"]:
        return await UpdateAsync();
    // A delta that does not parse as an integer falls through to the usage message with code 2; a
    // leading sign is accepted, so "-10" steps down.
    case ["brightness", var text] when int.TryParse(text, CultureInfo.InvariantCulture, out var delta):
        return await StepBrightnessAsync(delta);
    // This is what Launch runs in the staged copy, so AppContext.BaseDirectory here is the staged
    // folder whose files go over installDirectory.
    case ["--replace", var text, var installDirectory] when int.TryParse(text, CultureInfo.InvariantCulture, out var processId):
        ReplacePlan.Replace(processId, installDirectory, AppContext.BaseDirectory);
        Console.WriteLine($"Replaced the agent in {installDirectory}.");
        return 0;
    default:
        Console.Error.WriteLine("usage: ControlFreakAgent update | brightness <delta> | --replace <pid> <installDirectory>");
        return 2;
    }

static async Task<int> UpdateAsync()
    {
    // The informational version is the plain 1.0.0 that the build and FileVersionInfo report.
    var version = typeof(Updater).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
    // Disposed when UpdateAsync returns, after both the fetcher and the installer have finished
    // with it.
    using var http = HttpUpdateFetcher.CreateClient(version);
    var installer = new WindowsUpdateInstaller(
        http,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ControlFreak", "updates"),
        AppContext.BaseDirectory,
        Environment.ProcessId);
    // The parsed build version is the baseline that an offered version must exceed before anything
    // is downloaded.
    var updater = new Updater(new HttpUpdateFetcher(http), installer, AgentVersion.TryParse(version)!, Console.Out);
    try
        {
        await updater.CheckAsync(CancellationToken.None);
        return 0;
        }
    catch (Exception error)
        {
        // Any exception ends up here, including ones that are not UpdateFailedException and so
        // never reach Updater's Discard.
        Console.Error.WriteLine("The update failed: " + error.Message);
        return 1;
        }
    }

static async Task<int> StepBrightnessAsync(int delta)
    {
    // Null when no display with adjustable brightness is found.
    IBrightnessControls? controls = WmiBrightnessControls.TryCreate();
    if (controls is null)
        {
        Console.Error.WriteLine("There is no display with adjustable brightness.");
        return 1;
        }
    try
        {
        await controls.StepAsync(delta);
        return 0;
        }
    catch (WireException error)
        {
        // Only WireException is turned into a message and code 1; any other exception propagates.
        Console.Error.WriteLine(error.Error.Msg);
        return 1;
        }
    }
