using System.Globalization;

namespace ControlFreak.Agent.Updates;

/// <summary>major.minor.patch, as the update page and the agent's own build state it.</summary>
public sealed record AgentVersion(int Major, int Minor, int Patch) : IComparable<AgentVersion>
    {
    /// <summary>Null for anything else, so a version that cannot be compared is never taken for one.</summary>
    public static AgentVersion? TryParse(string? text)
        {
        var parts = text?.Split('.');
        if (parts is not { Length: 3 }) return null;
        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
        return new AgentVersion(numbers[0], numbers[1], numbers[2]);
        }

    public int CompareTo(AgentVersion? other) =>
        other is null ? 1 : (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
    }
