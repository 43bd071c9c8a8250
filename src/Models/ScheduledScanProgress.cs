/*
 * Scheduled-scan progress: phase, elapsed time and optional scan details that default to null.
 */
using System;

namespace ShortcutRemover.App.Models;

public sealed record ScheduledScanProgress(
    ScheduledScanPhase Phase,
    TimeSpan Elapsed,
    ScanProgressInfo? Scan = null);
