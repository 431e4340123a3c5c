using System.Management;
using ControlFreak.Protocol;

namespace ControlFreak.Agent.Windows;

/// <summary>
/// Brightness through WMI, for a built-in panel. The current level is read anew on each call.
/// </summary>
public sealed class WmiBrightnessControls : IBrightnessControls
    {
    private const string Scope = @"root\wmi";

    private WmiBrightnessControls() { }

    public static WmiBrightnessControls? TryCreate()
        {
        try
            {
            // The namespace exists on every Windows machine; ask it something now, so a
            // panel-less machine is told it has none at startup rather than on the first step.
            return ReadCurrent() is null ? null : new WmiBrightnessControls();
            }
        catch (Exception)
            {
            return null;
            }
        }

    public Task StepAsync(int delta) => Task.Run(() =>
        {
        try
            {
            if (ReadCurrent() is not { } current) throw NoPanel();
            byte next = BrightnessLevel.Step(current, delta);

            using var methods = new ManagementObjectSearcher(
                Scope, "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active = TRUE");
            var touched = false;
            using (var results = methods.Get())
                {
                foreach (ManagementObject method in results)
                    {
                    using (method)
                        {
                        // WmiSetBrightness(uint32 Timeout, uint8 Brightness)
                        method.InvokeMethod("WmiSetBrightness", [1u, next]);
                        touched = true;
                        }
                    }
                }
            if (!touched) throw NoPanel();
            }
        catch (WireException)
            {
            throw;
            }
        catch (Exception)
            {
            throw new WireException(new WireError(ErrorCode.Internal, "The display did not accept the brightness"));
            }
        });

    /// <summary>The level of the first active panel. Null when there is none right now.</summary>
    private static int? ReadCurrent()
        {
        using var searcher = new ManagementObjectSearcher(
            Scope, "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active = TRUE");
        using var results = searcher.Get();
        int? current = null;
        foreach (ManagementObject panel in results)
            using (panel) current ??= Convert.ToInt32(panel["CurrentBrightness"]);
        return current;
        }

    private static WireException NoPanel() => new(
        new WireError(ErrorCode.TargetNotFound, "No display with adjustable brightness"));
    }
