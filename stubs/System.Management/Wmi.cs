// Stand-in for System.Management (WMI), for machines without WMI. It plays one built-in panel whose
// level, 0 to 100 as text, is kept in the file that WMI_PANEL_FILE names; no variable or no file means
// no active panel. Only what WmiBrightnessControls calls is here.
using System.Collections;
using System.Globalization;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
    {
    private readonly string query;

    public ManagementObjectSearcher(string scope, string query) => this.query = query;

    /// <summary>The panel answers both of its classes, the level and the methods, and nothing else.</summary>
    public ManagementObjectCollection Get()
        {
        var panel = Environment.GetEnvironmentVariable("WMI_PANEL_FILE");
        var from = query.Split(' ').SkipWhile(word => word != "FROM").ElementAtOrDefault(1);
        return panel != null && File.Exists(panel) && from is "WmiMonitorBrightness" or "WmiMonitorBrightnessMethods"
            ? new ManagementObjectCollection([new ManagementObject(panel)])
            : new ManagementObjectCollection([]);
        }

    public void Dispose()
        {
        }
    }

public sealed class ManagementObjectCollection(ManagementObject[] objects) : IEnumerable, IDisposable
    {
    public IEnumerator GetEnumerator() => objects.GetEnumerator();

    public void Dispose()
        {
        }
    }

public sealed class ManagementObject(string panel) : IDisposable
    {
    /// <summary>WMI gives the level as uint8.</summary>
    public object this[string property] => property == "CurrentBrightness"
        ? byte.Parse(File.ReadAllText(panel).Trim(), CultureInfo.InvariantCulture)
        : throw new ArgumentException("Not found: " + property);

    /// <summary>WmiSetBrightness(uint32 Timeout, uint8 Brightness) is the one method.</summary>
    public object InvokeMethod(string methodName, object[] args)
        {
        if (methodName != "WmiSetBrightness") throw new ArgumentException("Not found: " + methodName);
        File.WriteAllText(panel, Convert.ToByte(args[1], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
        return 0u;
        }

    public void Dispose()
        {
        }
    }
