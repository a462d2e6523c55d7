/*
 * Static checks for values received from the engine or shown in the window, a helper that turns
 * status codes into display labels, and exceptions for malformed engine replies.
 */
namespace Obsidian.Windows;

internal static class NativeValidation
{
    /// <summary>
    /// Known status codes for tasks, sessions and proxies. Membership is case-sensitive.
    /// </summary>
    internal static readonly HashSet<string> TaskStatuses = ["pending", "entering-waiting-room", "requesting-mfa", "waiting-mfa", "submitting-mfa", "waiting-room", "in-queue", "retrying", "passed", "attention", "failed", "skipped", "cancelled", "signing-in", "checking", "signing-out"];
    internal static readonly HashSet<string> SessionStatuses = ["saved", "unverified", "none", "active", "expired", "checking", "check-failed", "signing-in"];
    internal static readonly HashSet<string> ProxyStatuses = ["unknown", "checking", "working", "blocked", "unavailable"];
    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase or null fails.
    /// </summary>
    internal static bool HexId(string? value) => value?.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Requires 1 to limit UTF-16 characters and rejects control characters, angle brackets, line
    /// and paragraph separators, and bidirectional formatting characters. Null or empty fails.
    /// </summary>
    internal static bool SafeText(string? value, int limit) => value is { Length: > 0 } && value.Length <= limit &&
        value.All(character => !char.IsControl(character) && character is not ('<' or '>' or '\u2028' or '\u2029' or '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069'));
    /// <summary>
    /// Needs exactly one @ and no whitespace, within 320 characters.
    /// </summary>
    internal static bool Email(string? value) => SafeText(value, 320) && value!.Count(character => character == '@') == 1 && !value.Any(char.IsWhiteSpace);
    /// <summary>
    /// Example: "check-failed" gives "Check Failed". Empty parts are dropped, so "a--b" gives "A B"
    /// and an empty string gives an empty label.
    /// </summary>
    internal static string Label(string value) => string.Join(' ', value.Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
}

internal sealed class NativeProtocolException(string message) : Exception(message)
{
    internal static NativeProtocolException InvalidSnapshot() => new("The Rust engine returned an invalid workspace snapshot.");
    internal static NativeProtocolException InvalidResponse() => new("The Rust engine returned an invalid response.");
}
