/*
 * Current is 1, and Supported holds only that version.
 */
using System.Collections.Generic;

namespace ControlFreak.Protocol;

public static class ProtocolVersion
{
    public const int Current = 1;

    public static readonly IReadOnlyList<int> Supported = [Current];
}
