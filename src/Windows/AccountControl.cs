/*
 * The account-control part of a workspace snapshot: the accounts with their session and proxy
 * state, the account operations the engine has queued or run, and the session verification.
 * WorkspaceModel derives SignInStatus and ProxyCheckStatus from the operations; the engine never
 * sends them. Any failure throws InvalidSnapshot.
 */
using System.Text.Json.Serialization;

namespace Obsidian.Windows;

internal sealed record AccountControlState
{
    public IReadOnlyList<AccountControlItem> Accounts { get; init; } = Array.Empty<AccountControlItem>();
    public IReadOnlyList<AccountOperation> Operations { get; init; } = Array.Empty<AccountOperation>();
    public VerificationState? Verification { get; init; }
    public bool OperationBlocked { get; init; }

    /// <summary>
    /// At most 10000 accounts, as in the snapshot, each account id once, and at most 1000
    /// operations.
    /// </summary>
    internal void Validate()
    {
        if (Accounts.Count > 10000 || Operations.Count > 1000 ||
            Verification?.Summary is { } summary && !NativeValidation.SafeText(summary, 500))
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
        foreach (var account in Accounts) account.Validate();
        foreach (var operation in Operations) operation.Validate();
        if (Accounts.Select(account => account.AccountId).Distinct().Count() != Accounts.Count) throw NativeProtocolException.InvalidSnapshot();
    }
}

internal sealed record VerificationState
{
    public bool Running { get; init; }
    public bool Stopping { get; init; }
    public string? Summary { get; init; }
}

internal sealed record AccountControlItem
{
    public string AccountId { get; init; } = "";
    public string Email { get; init; } = "";
    public int? ProxyIndex { get; init; }
    public string SessionStatus { get; init; } = "";
    public string ProxyStatus { get; init; } = "";
    [JsonIgnore]
    public string? SignInStatus { get; init; }
    [JsonIgnore]
    public string? ProxyCheckStatus { get; init; }
    /// <summary>
    /// A sign-in or check in progress shows over the stored session status.
    /// </summary>
    public string SessionDisplayStatus => SignInStatus ?? SessionStatus;
    /// <summary>
    /// ProxyIndex 3 gives "#3"; an account without a proxy gives an empty label.
    /// </summary>
    public string ProxyLabel => ProxyIndex is { } index ? $"#{index}" : "";

    internal void Validate()
    {
        if (!NativeValidation.HexId(AccountId) ||
            !NativeValidation.Email(Email) ||
            ProxyIndex is < 1 or > 1_000_000 ||
            !NativeValidation.SessionStatuses.Contains(SessionStatus) ||
            !NativeValidation.ProxyStatuses.Contains(ProxyStatus))
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
    }
}

internal sealed record AccountOperation
{
    public string OperationId { get; init; } = "";
    public string? AccountId { get; init; }
    /// <summary>
    /// One of the six actions of AccountCapabilities.
    /// </summary>
    public string Action { get; init; } = "";
    public string State { get; init; } = "";
    public string? Outcome { get; init; }
    public string? Message { get; init; }

    internal void Validate()
    {
        if (!NativeValidation.HexId(OperationId) ||
            AccountId is not null && !NativeValidation.HexId(AccountId) ||
            Action is not ("sign_in" or "check_session" or "check_proxy" or "reassign_proxy" or "clear_session" or "sign_out") ||
            State is not ("queued" or "running" or "signing-up" or "completed" or "failed") ||
            Outcome is not null && !NativeValidation.SafeText(Outcome, 80) ||
            Message is not null && !NativeValidation.SafeText(Message, 500))
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
    }
}
