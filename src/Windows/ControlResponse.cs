/*
 * Describes one controller reply as an immutable record that maps to and from JSON, where the
 * attributes bind snake_case names to the properties.
 */
using System.Text.Json.Serialization;

namespace Obsidian.Windows;

internal sealed record ControlResponse
{
    public int Version { get; init; }
    [JsonPropertyName("request_id")]
    public string RequestId { get; init; } = "";
    public string Status { get; init; } = "";
    [JsonPropertyName("controller_revision")]
    public long ControllerRevision { get; init; }
    /// <summary>
    /// Batch and operation ids stay null when the JSON has no such field, while the string fields
    /// start empty.
    /// </summary>
    [JsonPropertyName("batch_id")]
    public string? BatchId { get; init; }
    [JsonPropertyName("operation_id")]
    public string? OperationId { get; init; }
}
