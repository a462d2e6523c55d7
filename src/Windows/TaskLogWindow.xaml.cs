/*
 * Shows one account's task attempts and their diagnostic events in a live list, and builds the
 * text for copy and export. PollAsync loops until the window closes. It asks only for entries
 * after those already shown, and waits two seconds between rounds unless it must catch up or
 * switch attempts. Choosing an attempt clears the list and bumps a generation counter, so
 * responses for the old choice are dropped. Copy and Export refetch the whole log from the start.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace Obsidian.Windows;

internal sealed record TaskLogEntry
{
    public int Sequence { get; init; }
    public long Timestamp { get; init; }
    public string Code { get; init; } = "";
    public string Level { get; init; } = "";
    public string Message { get; init; } = "";
    public long? Value { get; init; }
    public string Time { get => DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).LocalDateTime.ToString("HH:mm:ss"); }
    /// <summary>
    /// Appends Value after a colon when present, so Message "Retry delay" with Value 1500 shows as
    /// "Retry delay: 1500".
    /// </summary>
    public string Detail { get => Value is { } value ? $"{Message}: {value}" : Message; }
    public string Line { get => $"{Time}  {Level.ToUpperInvariant(),-7}  {Detail}"; }

    /// <summary>
    /// Throws NativeProtocolException.InvalidResponse if any field is out of range: sequence 1 to
    /// 20000, one of four levels, a non-blank message passing SafeText with limit 256, a code of 1
    /// to 64 lowercase ASCII letters or hyphens, and timestamp and optional value between zero and
    /// the same upper bound.
    /// </summary>
    internal void Validate() => _ = Sequence is < 1 or > 20000
        || Timestamp is < 0 or > 253402300799999
        || Level is not ("info" or "warning" or "error" or "success")
        || !NativeValidation.SafeText(Message, 256)
        || string.IsNullOrWhiteSpace(Message)
        || Code is not { Length: >= 1 and <= 64 } || !Code.All(static c => char.IsAsciiLetterLower(c) || c == '-')
        || Value is < 0 or > 253402300799999
            ? throw NativeProtocolException.InvalidResponse()
            : (object?)null;
}

/// <summary>Builds the text used by copy and export.</summary>
internal static class TaskLogExport
{
    internal static string Format(TaskLogAttempt attempt, IEnumerable<TaskLogEntry> entries)
    {
        attempt.Validate();
        var text = new System.Text.StringBuilder();
        text.AppendLine("Obsidian task diagnostics");
        text.AppendLine($"Account: {attempt.Email}");
        text.AppendLine($"Operation: {attempt.Operation} | Proxy: #{attempt.ProxyIndex} | Build: {attempt.Build}");
        text.AppendLine($"Attempt: {attempt.Id} | Outcome: {attempt.Outcome}");
        if (attempt.LogicalTaskId is not null)
            text.AppendLine($"Logical task: {attempt.LogicalTaskId} | Attempt number: {attempt.AttemptNumber}/4");
        text.AppendLine("Timestamps include UTC offset. Credentials and verification codes are excluded.");
        foreach (var entry in entries)
        {
            entry.Validate();
            // The round-trip "O" format of the UTC time gives each line a full date and a +00:00
            // offset, unlike the local HH:mm:ss shown on screen; one invalid entry throws and no
            // text is returned.
            text.AppendLine($"{DateTimeOffset.FromUnixTimeMilliseconds(entry.Timestamp):O}  {entry.Level.ToUpperInvariant()}  {entry.Detail}");
        }
        return text.ToString();
    }
}

public partial class TaskLogWindow : Window
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly NativeEngineClient _engine;
    private readonly string _email;
    /// <summary>
    /// Holds the shown entries of the selected attempt; its count doubles as the offset for the
    /// next fetch.
    /// </summary>
    private readonly ObservableCollection<TaskLogEntry> _entries = [];
    private string? _selected;
    /// <summary>
    /// Incremented on every selection change; a poll compares it with the value it captured to
    /// discard responses for an earlier selection.
    /// </summary>
    private int _generation = 0;
    /// <summary>
    /// Set while the poll replaces the combo box items, so the SelectionChanged events this raises
    /// don't reset the selection.
    /// </summary>
    private bool _updating;
    private bool _exporting;
    private TaskLogAttempt? _attempt;

    internal TaskLogWindow(NativeEngineClient engine, string email)
    {
        InitializeComponent();
        _engine = engine; _email = email;
        AccountLabel.Text = email;
        Entries.ItemsSource = _entries; Copy.IsEnabled = Export.IsEnabled = false;
        Loaded += async (_, _) => await PollAsync();
        Closed += (_, _) => _lifetime.Cancel();
        PreviewKeyDown += (_, e) => { if (e.Key is Key.Escape) Close(); };
    }

    private async Task PollAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                int generation = _generation;
                try
                {
                    var response = await _engine.GetTaskLogsAsync(_email, _selected, _entries.Count, _lifetime.Token);
                    // A stale or cancelled result is dropped, and the loop re-polls at once
                    // without the delay.
                    if (generation != _generation || _lifetime.IsCancellationRequested) continue;
                    _updating = true;
                    // Replacing ItemsSource clears the selection, so it is restored from _selected
                    // while _updating keeps AttemptChanged from resetting the list.
                    Attempts.ItemsSource = response.Attempts;
                    Attempts.SelectedValue = _selected;
                    _updating = false;
                    // With no choice yet, the first attempt is selected; that raises
                    // AttemptChanged, which sets _selected, and the continue fetches its entries
                    // at once.
                    if (_selected is null && response.Attempts.Count > 0)
                    {
                        Attempts.SelectedValue = response.Attempts[0].Id;
                        continue;
                    }
                    _attempt = response.Attempts.FirstOrDefault(attempt => attempt.Id == _selected);
                    foreach (var entry in response.Entries) _entries.Add(entry);
                    // A running attempt, or one with no entries yet, is timed up to now; a
                    // finished one up to its last entry: StartedAt 1,000,000 ms and last entry
                    // 1,125,000 ms give 00.00:02:05.
                    var lastTimestamp = (_attempt?.Outcome is "running" || _entries.Count is 0) ? DateTimeOffset.UtcNow : DateTimeOffset.FromUnixTimeMilliseconds(_entries[^1].Timestamp);
                    var elapsed = _attempt is null ? TimeSpan.Zero : lastTimestamp - DateTimeOffset.FromUnixTimeMilliseconds(_attempt.StartedAt);
                    Status.Text = response.Unavailable
                        ? "Some diagnostics could not be saved or were dropped. The task may still be running."
                        : _attempt is null
                            ? "No saved attempts. Logs will appear when you run a task with this version."
                            : $"{_attempt.Outcome} · proxy #{_attempt.ProxyIndex} · {_entries.Count} events · elapsed {elapsed:dd\\.hh\\:mm\\:ss}" + (_entries.Count > 0 ? " · " + _entries[^1].Detail : "");
                    Copy.IsEnabled = Export.IsEnabled = _attempt is not null && !_exporting;
                    if (Follow.IsChecked == true && _entries.Count > 0) Entries.ScrollIntoView(_entries[^1]);
                    // When the server holds more entries than are shown, the next page is fetched
                    // immediately instead of after the delay.
                    if (_entries.Count < response.TotalEntries) continue;
                }
                catch (Exception error) when (ReadFailure(error))
                {
                    _updating = false;
                    Status.Text = "Diagnostics unavailable. Reconnecting…";
                }
                catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
                {
                    Status.Text = "Diagnostics request timed out. Reconnecting…";
                }
                // Closing the window cancels this delay, and the resulting exception ends the loop
                // through the outer catch.
                await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void AttemptChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        _selected = Attempts.SelectedValue as string;
        _generation++;
        _entries.Clear(); _attempt = null;
        Copy.IsEnabled = Export.IsEnabled = false;
        Status.Text = "Loading attempt…";
    }

    private void EntriesScrolled(object sender, ScrollChangedEventArgs e)
    {
        // Follow turns off only when the user scrolls up away from the bottom; scrolling caused by
        // new items changes the extent height and is ignored.
        if (e.ExtentHeightChange == 0 && e.VerticalChange < 0 && e.VerticalOffset + e.ViewportHeight < e.ExtentHeight) Follow.IsChecked = false;
    }

    private async Task<string?> ExportTextAsync()
    {
        // Snapshots the attempt so that a selection change during the fetch cannot mix two
        // attempts.
        var attempt = _attempt;
        if (attempt is null || _exporting) return null;
        _exporting = true;
        Copy.IsEnabled = Export.IsEnabled = false;
        try
        {
            var entries = new List<TaskLogEntry>();
            // Starts from offset zero rather than from the shown entries; this first response's
            // TotalEntries fixes how many lines the export holds.
            var first = await _engine.GetTaskLogsAsync(_email, attempt.Id, 0, _lifetime.Token);
            var count = first.TotalEntries;
            entries.AddRange(first.Entries);
            while (entries.Count < count)
            {
                var response = await _engine.GetTaskLogsAsync(_email, attempt.Id, entries.Count, _lifetime.Token);
                // An empty page before the count is reached means the history no longer matches,
                // and the click handlers report it as a read failure.
                if (response.Entries.Count == 0) throw new IOException("History changed.");
                entries.AddRange(response.Entries.Take(count - entries.Count));
            }
            return TaskLogExport.Format(first.Attempts.FirstOrDefault(candidate => candidate.Id == attempt.Id) ?? attempt, entries);
        }
        finally { _exporting = false; Copy.IsEnabled = Export.IsEnabled = _attempt is not null; }
    }

    private async void CopyClicked(object sender, RoutedEventArgs e)
    {
        // Nothing is copied if the window closed during the fetch; ExternalException covers
        // clipboard access failures.
        try { if (await ExportTextAsync() is { } text && !_lifetime.IsCancellationRequested) Clipboard.SetText(text); }
        catch (OperationCanceledException) { return; }
        catch (Exception error) when (ReadFailure(error) || error is System.Runtime.InteropServices.ExternalException) { Status.Text = "Could not copy this attempt. Try Export instead."; }
    }
    private async void ExportClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Text log (*.txt)|*.txt", FileName = "obsidian-task-log.txt" };
        if (dialog.ShowDialog(this) != true) return;
        try { if (await ExportTextAsync() is { } text) await File.WriteAllTextAsync(dialog.FileName, text, _lifetime.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception error) when (ReadFailure(error)) { Status.Text = "Could not export this attempt. Check the destination and try again."; }
    }

    /// <summary>
    /// Exception types that only update the status line; any other exception propagates.
    /// </summary>
    private static bool ReadFailure(Exception error) => error is IOException or HttpRequestException or LauncherException or NativeProtocolException or UnauthorizedAccessException or JsonException or ObjectDisposedException;

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
