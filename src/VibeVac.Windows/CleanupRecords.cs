/*
 * Immutable records for cleanup data: items holding sized path entries, the outcome of a run, and
 * replies carrying an optional id or a rules version with optional status.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace VibeVac.Windows;

internal sealed record CleanupItem(
    string Id, string Title, string Note, string Category, string Safety,
    string Kind, long Bytes, List<CleanupEntry> Entries, bool Cleanable);

internal sealed record CleanupEntry(string Name, string Path, long Bytes);

/// <summary>
/// Each failure pairs a path with its error text.
/// </summary>
internal sealed record CleanupResult(int Moved, List<CleanupFailure> Failed);

internal sealed record CleanupFailure(string Path, string Error);

internal sealed record SuggestionReply(string? Id);

internal sealed record RulesResult(long Version, string? Status);
