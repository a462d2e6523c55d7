/*
 * Holds the bindable state of the accounts workspace. Each engine snapshot passed to Apply
 * replaces the account, task, queue, passed-session and activity lists. The account list is
 * rebuilt from the snapshot's operations plus locally tracked sign-in requests. BeginSignIn and
 * SetSignInNotice record a pending request per account so its status shows before the engine
 * reports it, and Apply drops that record once an operation with the same id appears. Every change
 * to accounts, search text, filters or sort order goes through ApplyFilter, which rebuilds
 * FilteredAccounts and keeps the selection by account id.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Obsidian.Windows;

internal sealed class WorkspaceModel : INotifyPropertyChanged
{
    private DashboardSnapshot? _snapshot;
    private ObservableCollection<AccountControlItem> _accounts = [];
    private ObservableCollection<AccountControlItem> _filteredAccounts = [];
    /// <summary>
    /// Pending requests keyed by account id. Action decides whether Status overrides the session or
    /// the proxy status, and RequestId lets later notices and snapshots match the same request.
    /// </summary>
    private readonly Dictionary<string, (string RequestId, string Message, string Status, string Action)> _signInNotices = [];
    private AccountControlItem? _selectedAccount;
    private ObservableCollection<TaskItem> _tasks = [];
    private ObservableCollection<QueueSelectionItem> _eligibleAccounts = [];
    private ObservableCollection<PassedSession> _passedSessions = [];
    private ObservableCollection<string> _activity = [];
    private PassedSession? _selectedPassedSession;
    private string _searchText = "";
    private string _connection = "Starting Rust engine";
    private string _message = "Preparing the native workspace…";
    private string _sessionFilter = "All sessions";
    private string _healthFilter = "All health";
    /// <summary>
    /// Null means no sort, so FilteredAccounts keeps the snapshot's order.
    /// </summary>
    private string? _accountSort;
    private bool _accountSortDescending;
    internal DashboardSnapshot? Snapshot => _snapshot;
    public ObservableCollection<AccountControlItem> Accounts { get => _accounts; private set => Set(ref _accounts, value); }
    public ObservableCollection<AccountControlItem> FilteredAccounts { get => _filteredAccounts; private set => Set(ref _filteredAccounts, value); }
    public ObservableCollection<TaskItem> Tasks { get => _tasks; private set => Set(ref _tasks, value); }
    public ObservableCollection<QueueSelectionItem> EligibleAccounts { get => _eligibleAccounts; private set => Set(ref _eligibleAccounts, value); }
    public ObservableCollection<PassedSession> PassedSessions { get => _passedSessions; private set => Set(ref _passedSessions, value); }
    public ObservableCollection<string> Activity { get => _activity; private set => Set(ref _activity, value); }

    /// <summary>
    /// SelectedSignInStatus depends on the selection, so it is notified only when the selection
    /// really changes.
    /// </summary>
    public AccountControlItem? SelectedAccount { get => _selectedAccount; set { if (Set(ref _selectedAccount, value)) Notify(nameof(SelectedSignInStatus)); } }
    /// <summary>
    /// A local notice message wins over the engine. Otherwise the message of the last operation for
    /// the account in the snapshot is shown, or null if there is none.
    /// </summary>
    public string? SelectedSignInStatus =>
        SelectedAccount is not { } account ? null :
        _signInNotices.TryGetValue(account.AccountId, out var notice) ? notice.Message :
        Snapshot?.AccountControl.Operations.LastOrDefault(operation => operation.AccountId == account.AccountId)?.Message;
    public PassedSession? SelectedPassedSession { get => _selectedPassedSession; set => Set(ref _selectedPassedSession, value); }
    public string Connection { get => _connection; private set => Set(ref _connection, value); }
    public string Message { get => _message; private set => Set(ref _message, value); }
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) ApplyFilter(); } }
    /// <summary>
    /// The SessionFilter and HealthFilter setters accept only values from these lists; any other
    /// value is ignored and the current filter stays.
    /// </summary>
    public IReadOnlyList<string> SessionFilters { get; } = ["All sessions", "Active", "Expired", "Saved / Unverified", "No session", "Checking", "Signing in", "Check failed"];
    public IReadOnlyList<string> HealthFilters { get; } = ["All health", "Working", "Blocked", "Unavailable", "Unknown", "Checking"];
    public string VerificationSummary => Snapshot?.AccountControl.Verification?.Summary ?? "Check saved sessions, up to 10 at a time.";
    /// <summary>
    /// A null Verification counts as not running, since only Running == true blocks a new check.
    /// </summary>
    public bool CanVerifySessions => Snapshot is { ControlAvailable: true } && !Snapshot.AccountControl.OperationBlocked && Snapshot.AccountControl.Verification?.Running != true;
    public bool CanStopVerification => Snapshot is { ControlAvailable: true } && Snapshot.AccountControl.Verification is { Running: true, Stopping: false };
    public string SessionFilter { get => _sessionFilter; set { if (SessionFilters.Contains(value) && Set(ref _sessionFilter, value)) ApplyFilter(); } }
    public string HealthFilter { get => _healthFilter; set { if (HealthFilters.Contains(value) && Set(ref _healthFilter, value)) ApplyFilter(); } }

    public int AccountCount => Accounts.Count;
    public string AccountResultsSummary => $"{FilteredAccounts.Count} of {Accounts.Count} accounts";
    /// <summary>
    /// Counts raw SessionStatus, not SessionDisplayStatus.
    /// </summary>
    public int ActiveCount => Accounts.Count(item => item.SessionStatus is "active" or "saved");
    /// <summary>
    /// Anything outside the four end states counts as running, including unknown statuses.
    /// </summary>
    public int RunningCount => Tasks.Count(item => item.Status is not "passed" and not "failed" and not "cancelled" and not "skipped");
    public int PassedCount => PassedSessions.Count;
    public string QueueState => Snapshot?.QueueControl.StateLabel ?? "Starting";
    public string CriteriaSummary => Snapshot?.Criteria.Summary ?? "Loading criteria";
    /// <summary>
    /// Counts are taken over all accounts, not the filtered list, so each button shows what its
    /// filter alone would match, whatever the search text or health filter.
    /// </summary>
    public IReadOnlyList<AccountFilterButton> SessionFilterButtons => SessionFilters
        .Select(value => new AccountFilterButton(value, Accounts.Count(account => MatchesSessionFilter(account.SessionDisplayStatus, value)), value == SessionFilter))
        .ToArray();
    /// <summary>
    /// ProxyCheckStatus from a recent check overrides the stored ProxyStatus, and matching ignores
    /// case, so "working" counts under "Working". A status such as "queued" counts only under "All
    /// health".
    /// </summary>
    public IReadOnlyList<AccountFilterButton> HealthFilterButtons => HealthFilters
        .Select(value => new AccountFilterButton(value, Accounts.Count(account => value == "All health" || string.Equals(account.ProxyCheckStatus ?? account.ProxyStatus, value, StringComparison.OrdinalIgnoreCase)), value == HealthFilter))
        .ToArray();

    internal void Apply(DashboardSnapshot snapshot, IReadOnlyList<PassedSession> passed)
    {
        // Ids are captured before the lists are replaced so the same account and passed session
        // can be selected again in the new lists.
        var selectedAccountId = SelectedAccount?.AccountId;
        var selectedPassedId = SelectedPassedSession?.SelectionId;
        _snapshot = snapshot;
        // Once the engine reports an operation whose id equals a pending request id, the local
        // notice is dropped and the engine's state takes over.
        foreach (var operation in snapshot.AccountControl.Operations)
        {
            if (operation.AccountId is { } operationAccountId &&
                _signInNotices.TryGetValue(operationAccountId, out var notice) &&
                notice.RequestId == operation.OperationId)
                _signInNotices.Remove(operationAccountId);
        }
        // Must run after _snapshot is set, since it reads the new operations and the notices that
        // remain.
        RefreshAccountStatuses();
        // Passed tasks come first, then each group follows Position.
        Tasks = new ObservableCollection<TaskItem>(snapshot.Tasks.OrderBy(item => item.Status == "passed" ? 0 : 1).ThenBy(item => item.Position));
        // Replaced only when the items differ by default equality, so an unchanged list keeps its
        // instance and its bindings.
        if (!EligibleAccounts.SequenceEqual(snapshot.QueueControl.EligibleAccounts))
            EligibleAccounts = new(snapshot.QueueControl.EligibleAccounts);
        PassedSessions = new ObservableCollection<PassedSession>(passed);
        Activity = new ObservableCollection<string>(snapshot.Activity);
        // Falls back to the first passed session, or null when the list is empty.
        SelectedPassedSession = PassedSessions.FirstOrDefault(item => item.SelectionId == selectedPassedId) ?? PassedSessions.FirstOrDefault();
        Connection = snapshot.ControlAvailable ? "Rust engine connected" : "Status only";
        Message = snapshot.Message ?? "Workspace is current.";
        ApplyFilter(selectedAccountId);
        // These properties are computed from the snapshot or the lists and have no setter to raise
        // change events themselves.
        Notify(nameof(SelectedSignInStatus));
        Notify(nameof(AccountCount));
        Notify(nameof(ActiveCount));
        Notify(nameof(RunningCount));
        Notify(nameof(PassedCount));
        Notify(nameof(QueueState));
        Notify(nameof(CriteriaSummary));
        Notify(nameof(VerificationSummary));
        Notify(nameof(CanVerifySessions));
        Notify(nameof(CanStopVerification));
    }

    internal void SetDisconnected(string message)
    {
        Connection = "Rust engine unavailable";
        Message = message;
    }

    /// <summary>
    /// Null, empty, longer than 500 characters or holding unsafe characters leaves the current
    /// message unchanged.
    /// </summary>
    internal void SetNotice(string? message) { if (NativeValidation.SafeText(message, 500)) Message = message!; }
    internal void BeginSignIn(string accountId, string requestId, string action = "sign_in")
    {
        // A new request replaces any earlier notice for the account. Example: action "check_proxy"
        // stores "Submitting check…" with status "checking", which then overrides the proxy status
        // rather than the session status.
        _signInNotices[accountId] = (requestId, action == "sign_in" ? "Submitting sign-in…" : "Submitting check…", action == "sign_in" ? "signing-in" : "checking", action);
        RefreshAccountStatuses();
        ApplyFilter();
        Notify(nameof(SelectedSignInStatus));
    }
    internal void SetSignInNotice(string accountId, string requestId, string message, string status = "unconfirmed")
    {
        // Only the request currently pending for the account is updated, so a reply for an older
        // request is ignored. The original Action is kept.
        if (_signInNotices.TryGetValue(accountId, out var current) && current.RequestId == requestId)
        {
            _signInNotices[accountId] = (requestId, message, status, current.Action);
            RefreshAccountStatuses();
            ApplyFilter();
            Notify(nameof(SelectedSignInStatus));
        }
    }

    private void RefreshAccountStatuses()
    {
        // Without a snapshot nothing is rebuilt, so notices set before the first Apply show only
        // after it.
        if (Snapshot is not { } snapshot) return;
        Accounts = new ObservableCollection<AccountControlItem>(snapshot.AccountControl.Accounts.Select(account =>
        {
            string? sessionStatus = null;
            string? proxyStatus = null;
            // Every operation of the account, in the snapshot's order.
            var accountOperations = snapshot.AccountControl.Operations.Where(item => item.AccountId == account.AccountId).ToArray();
            // The last operation that is not a proxy check: a sign-in, a session check or a
            // reassign_proxy. A later one of these hides an earlier check_session result.
            AccountOperation? sessionOperation = accountOperations.LastOrDefault(item => item.Action != "check_proxy");
            if (sessionOperation?.Action == "check_session")
                sessionStatus = sessionOperation.State switch { "queued" => "queued", "running" => "checking", _ when sessionOperation.Outcome == "active" => "active", _ when sessionOperation.Outcome == "expired" => "expired", _ => "check-failed" };
            // A later reassign_proxy leaves proxyStatus null, so the account falls back to its
            // stored ProxyStatus.
            AccountOperation? proxyOperation = accountOperations.LastOrDefault(item => item.Action is "check_proxy" or "reassign_proxy");
            if (proxyOperation?.Action == "check_proxy")
                proxyStatus = proxyOperation.State switch { "queued" => "queued", "running" => "checking", _ when proxyOperation.Outcome == "working" => "working", _ when proxyOperation.Outcome == "blocked" => "blocked", _ => "unavailable" };
            // A pending local notice overrides the engine-derived status on the side its Action
            // names.
            if (_signInNotices.TryGetValue(account.AccountId, out var notice))
            {
                if (notice.Action == "check_proxy") proxyStatus = notice.Status;
                else sessionStatus = notice.Status;
            }
            if ((notice.Action is null or "check_proxy") && sessionOperation is { Action: "sign_in" } latest)
            {
                // Used only when no notice covers the session side. A failed sign-in reads
                // "cancelled" if that was the outcome and "error" otherwise; other states leave
                // the status null.
                sessionStatus = latest.State switch { "queued" => "queued", "running" => "signing-in", "signing-up" => "signing-up", "failed" when latest.Outcome == "cancelled" => "cancelled", "failed" => "error", _ => null };
            }
            // The with expression copies each item with the two derived statuses, leaving the
            // snapshot's items unchanged.
            return account with { SignInStatus = sessionStatus, ProxyCheckStatus = proxyStatus };
        }));
    }

    internal bool SortAccounts(string column)
    {
        // Unknown columns are rejected without changing the sort.
        if (column is not ("Email" or "ProxyIndex" or "SessionDisplayStatus" or "ProxyStatusLabel")) return false;
        // Example: clicking Email twice gives ascending, then descending, and switching to
        // ProxyIndex starts ascending again. The return value tells the caller the new direction.
        _accountSortDescending = _accountSort == column && !_accountSortDescending;
        _accountSort = column;
        ApplyFilter();
        return _accountSortDescending;
    }
    /// <summary>
    /// Each setter applies the filter itself, so this may rebuild the list up to three times.
    /// </summary>
    internal void ClearAccountFilters() { SearchText = ""; SessionFilter = "All sessions"; HealthFilter = "All health"; }

    private void ApplyFilter(string? selectedAccountId = null)
    {
        // An explicit id from Apply takes precedence; otherwise the current selection is kept.
        selectedAccountId ??= SelectedAccount?.AccountId;
        // The trimmed query matches email or proxy label, ignoring case. An empty query matches
        // every account.
        var query = SearchText.Trim();
        var filtered = Accounts.Where(item =>
            (query.Length == 0 || item.Email.Contains(query, StringComparison.OrdinalIgnoreCase) || item.ProxyLabel.Contains(query, StringComparison.OrdinalIgnoreCase)) &&
            MatchesSessionFilter(item.SessionDisplayStatus, SessionFilter) &&
            (HealthFilter == "All health" || string.Equals(item.ProxyCheckStatus ?? item.ProxyStatus, HealthFilter, StringComparison.OrdinalIgnoreCase)));
        // Both text sorts use SortText, which picks the key from _accountSort. For ProxyIndex,
        // accounts without an index stay last in either direction.
        IOrderedEnumerable<AccountControlItem>? ordered = _accountSort switch
        {
            "Email" => _accountSortDescending ? filtered.OrderByDescending(SortText, StringComparer.OrdinalIgnoreCase) : filtered.OrderBy(SortText, StringComparer.OrdinalIgnoreCase),
            "SessionDisplayStatus" or "ProxyStatusLabel" => _accountSortDescending ? filtered.OrderByDescending(SortText, StringComparer.OrdinalIgnoreCase) : filtered.OrderBy(SortText, StringComparer.OrdinalIgnoreCase),
            "ProxyIndex" => _accountSortDescending ? filtered.OrderBy(item => !item.ProxyIndex.HasValue).ThenByDescending(item => item.ProxyIndex) : filtered.OrderBy(item => !item.ProxyIndex.HasValue).ThenBy(item => item.ProxyIndex),
            _ => null
        };
        // Ties break by email, then by account id, so equal keys keep a stable order between
        // refreshes. With no sort, the snapshot order is kept.
        IEnumerable<AccountControlItem> matches = ordered is null ? filtered : ordered.ThenBy(item => item.Email, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.AccountId);
        FilteredAccounts = new ObservableCollection<AccountControlItem>(matches);
        // Keeps the same account selected if it still passes the filter, otherwise the first
        // match, or null when nothing matches.
        SelectedAccount = FilteredAccounts.FirstOrDefault(item => item.AccountId == selectedAccountId) ?? FilteredAccounts.FirstOrDefault();
        Notify(nameof(AccountResultsSummary));
        Notify(nameof(SessionFilterButtons));
        Notify(nameof(HealthFilterButtons));
    }

    /// <summary>
    /// Proxy status sorts by the same check-over-stored value the health filter uses.
    /// </summary>
    private string? SortText(AccountControlItem item) => _accountSort switch
    {
        "SessionDisplayStatus" => item.SessionDisplayStatus,
        "ProxyStatusLabel" => item.ProxyCheckStatus ?? item.ProxyStatus,
        _ => item.Email
    };

    /// <summary>
    /// Unlisted filter values, including "All sessions", match everything. Queued accounts count
    /// under "Signing in".
    /// </summary>
    private static bool MatchesSessionFilter(string status, string filter) => filter switch
    {
        "Active" => status == "active",
        "Expired" => status == "expired",
        "Saved / Unverified" => status is "saved" or "unverified",
        "No session" => status == "none",
        "Checking" => status == "checking",
        "Signing in" => status is "signing-in" or "signing-up" or "queued",
        "Check failed" => status is "check-failed" or "error",
        _ => true
    };

    /// <summary>
    /// Returns false without notifying when the value is equal, so callers can skip follow-up work.
    /// A new collection instance differs by reference and so always notifies.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(propertyName);
        return true;
    }
    private void Notify(string? propertyName) => PropertyChanged?.Invoke(this, new(propertyName));
    public event PropertyChangedEventHandler? PropertyChanged;
}
