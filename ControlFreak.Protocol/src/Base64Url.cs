namespace ControlFreak.Protocol;

// RFC 4648 §5 — `-` `_`, no padding: the on-wire text encoding for every
// binary value.
//
// Decoders accept standard base64 too (`+` `/` `=`): standard alphabet
// characters are exactly the URL-alphabet's translation targets; padding is
// only ever valid at the end.
public static class Base64Url
{
    /// <summary>
    /// Trimming padding after translation works because '=' never appears mid-string; one byte
    /// gives four standard chars and two here.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>null iff <paramref name="value"/> is not base64 of either alphabet.</summary>
    public static byte[]? TryDecode(string value)
    {
        // Translating back is harmless for standard input, which contains no '-' or '_'.
        var s = value.Replace('-', '+').Replace('_', '/');
        // Unpadded (URL-style) input arrives without its `=`s: restore them
        // to a multiple of four before standard decoding. A remainder of one
        // can never be valid and FromBase64String treats it as corrupt.
        switch (s.Length % 4)
        {
            // Only lengths of two or three leave a valid remainder to pad.
            case 1: return null;
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }
}
