/*
 * Immutable summary of one scan: its target, depth, result counts, completion flag, elapsed time
 * and storage path.
 */
using System;

namespace ShortcutRemover.App.Models;

public sealed record ScanHistoryEntry(
    Guid Id,
    DateTimeOffset StartedAt,
    string TargetPath,
    ScanDepth Depth,
    int Findings,
    int FilesInspected,
    int AccessErrors,
    bool IsComplete,
    TimeSpan Duration,
    string StoragePath);
