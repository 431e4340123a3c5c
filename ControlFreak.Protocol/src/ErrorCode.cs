/*
 * Snake_case error codes of the kind carried in WireError.Code. Because they are const strings,
 * callers compare them by value, and changing one changes the wire text.
 */
namespace ControlFreak.Protocol;

public static class ErrorCode
{
    public const string Unauthorized = "unauthorized";
    public const string UnknownMethod = "unknown_method";
    public const string Unsupported = "unsupported";
    public const string InvalidParams = "invalid_params";
    public const string PermissionDenied = "permission_denied";
    public const string TargetNotFound = "target_not_found";
    public const string TargetNotReady = "target_not_ready";
    public const string Busy = "busy";
    public const string RateLimited = "rate_limited";
    public const string NeedsConfirmation = "needs_confirmation";
    public const string Timeout = "timeout";
    public const string Internal = "internal";
}
