/*
 * Replies of the engine's handoff and diagnostics calls. PostAsync has already matched the version
 * and request id; ListPassedAsync validates each passed session, and GetTaskLogsAsync validates a
 * task-log page against the email and offset it asked for. Any failure throws InvalidResponse.
 */
namespace Obsidian.Windows;

internal sealed record NativeResponse
{
    public int Version { get; init; }
    public string RequestId { get; init; } = "";
    public bool Ok { get; init; }
    public string? Status { get; init; }
    public string? CatalogId { get; init; }
    public IReadOnlyList<PassedSession>? Sessions { get; init; }
}

internal sealed record PassedSession
{
    public string SelectionId { get; init; } = "";

    internal void Validate()
    {
        if (!NativeValidation.HexId(SelectionId))
        {
            throw NativeProtocolException.InvalidResponse();
        }
    }
}

internal sealed record TaskLogResponse
{
    public int Version { get; init; }
    public string RequestId { get; init; } = "";
    public IReadOnlyList<TaskLogAttempt> Attempts { get; init; } = Array.Empty<TaskLogAttempt>();
    public IReadOnlyList<TaskLogEntry> Entries { get; init; } = Array.Empty<TaskLogEntry>();
    public int TotalEntries { get; init; }
    public bool Unavailable { get; init; }

    /// <summary>
    /// The attempts must belong to the requested email, and the entries must continue the shown
    /// ones: after 40, the page starts at sequence 41 and counts up by one. TotalEntries covers at
    /// least what has been read and stays within 20000.
    /// </summary>
    internal void Validate(string email, int after)
    {
        foreach (var attempt in Attempts)
        {
            attempt.Validate();
            if (!string.Equals(attempt.Email, email, StringComparison.OrdinalIgnoreCase))
            {
                throw NativeProtocolException.InvalidResponse();
            }
        }
        for (var index = 0; index < Entries.Count; index++)
        {
            Entries[index].Validate();
            if (Entries[index].Sequence != after + index + 1)
            {
                throw NativeProtocolException.InvalidResponse();
            }
        }
        if (TotalEntries < after + Entries.Count || TotalEntries > 20_000)
        {
            throw NativeProtocolException.InvalidResponse();
        }
    }
}

internal sealed record TaskLogAttempt
{
    public string Id { get; init; } = "";
    public string Email { get; init; } = "";
    public string Operation { get; init; } = "";
    public int ProxyIndex { get; init; }
    public string Build { get; init; } = "";
    /// <summary>
    /// "running" while the attempt runs, then its result.
    /// </summary>
    public string Outcome { get; init; } = "";
    public string? LogicalTaskId { get; init; }
    /// <summary>
    /// Shown as n/4, so it lies between 1 and 4.
    /// </summary>
    public int AttemptNumber { get; init; }
    /// <summary>
    /// Unix milliseconds, within the range TaskLogEntry allows for its timestamps.
    /// </summary>
    public long StartedAt { get; init; }

    internal void Validate()
    {
        if (!NativeValidation.HexId(Id) ||
            !NativeValidation.Email(Email) ||
            !NativeValidation.SafeText(Operation, 64) ||
            ProxyIndex is < 1 or > 1_000_000 ||
            !NativeValidation.SafeText(Build, 64) ||
            !NativeValidation.SafeText(Outcome, 64) ||
            LogicalTaskId is not null && !NativeValidation.HexId(LogicalTaskId) ||
            AttemptNumber is < 1 or > 4 ||
            StartedAt is < 0 or > 253402300799999)
        {
            throw NativeProtocolException.InvalidResponse();
        }
    }
}
