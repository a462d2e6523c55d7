/*
 * Pairs a workspace input's text with its fingerprint in an immutable record.
 */
namespace Obsidian.Windows;

internal sealed record WorkspaceInputDocument(string Text, string Fingerprint);
