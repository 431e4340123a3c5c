namespace ControlFreak.Agent;

/// <summary>A display whose brightness can be moved up or down.</summary>
public interface IBrightnessControls
    {
    Task StepAsync(int delta);
    }

public static class BrightnessLevel
    {
    /// <summary>Held within 0 to 100, WMI's percentage; summed as long so no delta can wrap around.</summary>
    public static byte Step(int current, int delta) => (byte)Math.Clamp((long)current + delta, 0, 100);
    }
