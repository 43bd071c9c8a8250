/*
 * Outcome of a scheduled scan run: exit code, a nullable report and whether the run was canceled.
 */
namespace ShortcutRemover.App.Models;

public sealed record ScheduledScanRunResult(
    int ExitCode,
    ScanReport? Report,
    bool WasCanceled);
