/*
 * Defines the snapshot and task records that the engine returns from its snapshot call, with range
 * and text checks. GetSnapshotAsync calls DashboardSnapshot.Validate, which checks the top-level
 * fields and then each nested section, task and account in turn. Any failure throws
 * InvalidSnapshot, so a partly valid snapshot is never used.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace Obsidian.Windows;

internal sealed record DashboardSnapshot
{
    public int Version { get; init; }
    public long GeneratedAtMs { get; init; }
    public bool ControlAvailable { get; init; }
    /// <summary>
    /// Defaults apply only when the JSON omits a property; missing collections become empty and
    /// pass the count limits.
    /// </summary>
    public string Screen { get; init; } = "starting";
    public string? Message { get; init; }
    public IReadOnlyList<TaskItem> Tasks { get; init; } = Array.Empty<TaskItem>();
    public IReadOnlyList<AccountSummary> Accounts { get; init; } = Array.Empty<AccountSummary>();
    public CriteriaItem Criteria { get; init; } = new();
    public QueueControlItem QueueControl { get; init; } = new();
    public AccountControlState AccountControl { get; init; } = new();
    public IReadOnlyList<string> Activity { get; init; } = Array.Empty<string>();

    internal void Validate()
    {
        // 9,007,199,254,740,991 is 2^53 − 1, so the timestamp stays exact as a double; at most
        // 1000 tasks, 10000 accounts and 100 activity lines are allowed, each line up to 4096
        // characters.
        if (Version != 1 ||
            GeneratedAtMs is < 0 or > 9_007_199_254_740_991 ||
            !NativeValidation.SafeText(Screen, 80) ||
            Message is not null && !NativeValidation.SafeText(Message, 500) ||
            Tasks.Count > 1000 || Accounts.Count > 10000 ||
            Activity.Count > 100 || Activity.Any(value => !NativeValidation.SafeText(value, 4096)))
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
        Criteria.Validate();
        QueueControl.Validate();
        AccountControl.Validate();
        foreach (var task in Tasks)
        {
            task.Validate();
        }
        foreach (var account in Accounts)
        {
            account.Validate();
        }
    }
}

internal sealed record TaskItem
{
    public string Email { get; init; } = "";
    public int ProxyIndex { get; init; }
    public string Status { get; init; } = "";
    public long? Position { get; init; }
    /// <summary>
    /// Display label only; a ProxyIndex of 3 gives "#3".
    /// </summary>
    public string ProxyLabel => $"#{ProxyIndex}";
    public string StatusLabel => NativeValidation.Label(Status);

    internal void Validate()
    {
        // A task that is "in-queue" needs a position, one that is "retrying" may have one or not,
        // and any other status must have none; a negative position always fails.
        if (!NativeValidation.Email(Email) ||
            ProxyIndex is < 1 or > 1_000_000 ||
            !NativeValidation.TaskStatuses.Contains(Status) ||
            Status == "in-queue" && Position is null ||
            Status is not ("in-queue" or "retrying") && Position is not null ||
            Position is < 0)
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
    }
}
