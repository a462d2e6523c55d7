/*
 * Records that carry account, ticket-criteria and queue data received from the background service,
 * with computed text properties for display. Each Validate method checks a whole record and throws
 * the exception returned by NativeProtocolException.InvalidSnapshot at the first inconsistency.
 * QueueControlItem.Validate checks its own fields, then validates every eligible account and
 * rejects duplicate selection ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obsidian.Windows;

internal sealed record AccountSummary
{
    public required string Email { get; init; } = "";
    public int? ProxyIndex { get; init; }
    public string? ProxyScheme { get; init; }
    public required string SessionStatus { get; init; } = "";
    public required string ProxyStatus { get; init; } = "";

    internal void Validate()
    {
        // ProxyIndex and ProxyScheme must be both set or both null. A null index passes the range
        // pattern, so the 1 to 1,000,000 bound applies only when an index is present.
        if (!NativeValidation.Email(Email) ||
            ProxyIndex.HasValue != (ProxyScheme is not null) ||
            ProxyIndex is < 1 or > 1_000_000 ||
            ProxyScheme is not (null or "http" or "https") ||
            !NativeValidation.SessionStatuses.Contains(SessionStatus) ||
            !NativeValidation.ProxyStatuses.Contains(ProxyStatus))
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
    }
}

internal sealed record CriteriaItem
{
    public int Quantity { get; init; } = 1;
    public long? MaxPriceCents { get; init; }
    public string? Section { get; init; }
    /// <summary>
    /// With Quantity 2, MaxPriceCents 12550 and Section "A", this yields "2 tickets · $125.50 max ·
    /// Section A". A null Section drops the last segment.
    /// </summary>
    public string Summary => $"{Quantity} ticket{(Quantity == 1 ? "" : "s")} · {(MaxPriceCents.HasValue ? $"${MaxPriceCents.Value / 100m:0.00} max" : "No price cap")}" + (Section is null ? "" : $" · Section {Section}");

    internal void Validate()
    {
        // A null MaxPriceCents passes the range test and means no cap. Otherwise it must lie
        // between 0 and 100,000,000 cents.
        if (Quantity is < 1 or > 20 ||
            MaxPriceCents is < 0 or > 100_000_000 ||
            (Section is not null && !NativeValidation.SafeText(Section, 80)))
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
    }
}

internal sealed record QueueSelectionItem
{
    public required string SelectionId { get; init; } = "";
    public required string Email { get; init; } = "";
    public required int ProxyIndex { get; init; }
    public required string ProxyScheme { get; init; } = "";
    /// <summary>
    /// ProxyIndex 3 with scheme "https" gives "Proxy #3 · HTTPS".
    /// </summary>
    public string Route => "Proxy #" + ProxyIndex + " · " + ProxyScheme.ToUpperInvariant();

    internal void Validate()
    {
        if (!NativeValidation.HexId(SelectionId) ||
            !NativeValidation.Email(Email) ||
            ProxyIndex is < 1 or > 1_000_000 ||
            ProxyScheme is not ("http" or "https"))
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
    }
}

internal sealed record QueueControlItem
{
    public long Revision { get; init; }
    public string State { get; init; } = "idle";
    public string? CatalogId { get; init; }
    public string? CriteriaRevision { get; init; }
    public string? BatchId { get; init; }
    public bool CanStart { get; init; }
    public bool CanCancel { get; init; }
    public bool OperationBlocked { get; init; }
    public IReadOnlyList<QueueSelectionItem> EligibleAccounts { get; init; } = Array.Empty<QueueSelectionItem>();
    public string StateLabel => NativeValidation.Label(State);

    internal void Validate()
    {
        // The revision bound is 2^53−1. CanCancel must be true exactly when the state is running
        // and a batch id exists. A true CanStart requires no block, a non-running state, both ids
        // and at least one eligible account, while a false CanStart always passes.
        if (Revision is < 0 or > 9_007_199_254_740_991 ||
            State is not ("idle" or "running" or "completed" or "blocked") ||
            (CatalogId is not null && !NativeValidation.HexId(CatalogId)) ||
            (CriteriaRevision is not null && !NativeValidation.HexId(CriteriaRevision)) ||
            (BatchId is not null && !NativeValidation.HexId(BatchId)) ||
            EligibleAccounts.Count > 512 ||
            CanCancel != (State == "running" && BatchId is not null) ||
            (CanStart && (OperationBlocked || State == "running" || CatalogId is null || CriteriaRevision is null || EligibleAccounts.Count == 0)))
        {
            throw NativeProtocolException.InvalidSnapshot();
        }
        foreach (var item in EligibleAccounts) item.Validate();
        // Runs after each item's own checks. Three items where two share a SelectionId give a
        // distinct count of 2 against 3 and are rejected.
        if (EligibleAccounts.Select(item => item.SelectionId).Distinct().Count() != EligibleAccounts.Count) throw NativeProtocolException.InvalidSnapshot();
    }
}

/// <summary>
/// Plain flags with no Validate method, so nothing here is checked for consistency.
/// </summary>
internal sealed record AccountCapabilities
{
    public bool SignIn { get; init; }
    public bool CheckSession { get; init; }
    public bool CheckProxy { get; init; }
    public bool ReassignProxy { get; init; }
    public bool ClearSession { get; init; }
    public bool SignOut { get; init; }
}
