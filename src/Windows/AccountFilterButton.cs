/*
 * Immutable state for one account filter button.
 */
namespace Obsidian.Windows;

internal sealed record AccountFilterButton(
    string Value,
    int Count,
    bool IsSelected)
{
    /// <summary>
    /// Recomputed on each read, so value "Admin" with count 3 gives "Admin (3)".
    /// </summary>
    public string Label => $"{Value} ({Count})";
}
