using System.Diagnostics;

namespace ControlFreak.Agent.Updates;

/// <summary>
/// Finds the agent in an unpacked update, and puts the update in place once the old agent has gone.
/// </summary>
public static class ReplacePlan
    {
    private const string AgentFile = "ControlFreakAgent.exe";

    /// <summary>The folder, relative, that holds the agent; the shallowest wins, so a copy bundled deeper down is never taken.</summary>
    public static string? LocateAgent(IEnumerable<string> files) => files
        .Where(file => Path.GetFileName(file) == AgentFile)
        .OrderBy(file => file.Split('/', '\\').Length)
        .Select(file => Path.GetDirectoryName(file) ?? "")
        .FirstOrDefault();

    /// <summary>What the new version runs: Windows will not let a running file be overwritten, so the old
    /// process must have exited before its files are replaced.</summary>
    public static void Replace(int processId, string installDirectory, string stagedDirectory)
        {
        try
            {
            using var old = Process.GetProcessById(processId);
            old.WaitForExit();
            }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
            {
            // It has exited already.
            }

        foreach (var file in Directory.EnumerateFiles(stagedDirectory, "*", SearchOption.AllDirectories))
            {
            var target = Path.Combine(installDirectory, Path.GetRelativePath(stagedDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            }
        }
    }
