namespace ShortcutRemover.App.Models;

/// <summary>
/// Carried by ScheduledScanProgress; no caller reads a member yet.
/// </summary>
public sealed record ScanProgressInfo;
