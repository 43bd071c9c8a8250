/*
 * Immutable records for allow-list entries, the stored document with schema version and integrity
 * token, a backup form without the token, and the counts returned by batch-add and revalidation.
 */
using System;
using System.Collections.Generic;

namespace ShortcutRemover.App.Services;

public sealed record AllowListEntry(
    Guid Id,
    string Path,
    string Sha256,
    DateTimeOffset AddedAt,
    string Source,
    DateTimeOffset? LastMatchedAt = null,
    int HitCount = 0)
{
    /// <summary>
    /// The positional constructor does not set this, so unless an object initializer assigns it, it
    /// defaults to ActiveExact, the enum's zero value.
    /// </summary>
    public AllowRuleState State { get; init; }
}

public sealed record AllowListDocument(
    int SchemaVersion,
    IReadOnlyList<AllowListEntry> Entries,
    string IntegrityToken);

public sealed record AllowListBackupDocument(
    int SchemaVersion,
    IReadOnlyList<AllowListEntry> Entries);

public sealed record AllowListBatchAddResult(
    int AddedCount,
    int SkippedCount,
    int ReplacedCount,
    bool Committed);

public sealed record AllowListRevalidationResult(
    int EnabledCount,
    int FailedCount,
    bool Committed);

/// <summary>
/// Only ActiveExact rows can allow a file; NeedsRevalidation rows wait for a user revalidation.
/// </summary>
public enum AllowRuleState
{
    ActiveExact,
    NeedsRevalidation
}
