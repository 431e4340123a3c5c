/*
 * Dotted string names for features, grouped by first segment: input, system, session, app, agent
 * and clipboard, plus the single-segment commands. Being const, these values are compiled into any
 * code that refers to them.
 */
namespace ControlFreak.Protocol;

public static class Capability
{
    public const string InputPointer = "input.pointer";
    public const string InputKey = "input.key";
    public const string InputText = "input.text";
    public const string SystemVolume = "system.volume";
    public const string SystemBrightness = "system.brightness";
    public const string SystemMedia = "system.media";
    public const string SystemPower = "system.power";
    public const string SystemScreenshot = "system.screenshot";
    public const string SystemShutdown = "system.shutdown";
    public const string SystemApps = "system.apps";
    public const string SystemNowPlaying = "system.nowplaying";
    /// <summary>
    /// Like app.chrome.tabs, this name has three segments, and its first two segments are the whole
    /// of system.apps.
    /// </summary>
    public const string SystemAppsLaunch = "system.apps.launch";
    public const string SessionTmux = "session.tmux";
    public const string SessionPty = "session.pty";
    public const string Commands = "commands";
    public const string AppChromeTabs = "app.chrome.tabs";
    public const string AppFinder = "app.finder";
    public const string AppXcode = "app.xcode";
    public const string AppSlack = "app.slack";
    public const string AppShortcuts = "app.shortcuts";
    public const string AgentUpdate = "agent.update";
    public const string ClipboardText = "clipboard.text";
    public const string ClipboardFile = "clipboard.file";
}
