namespace ShortcutRemover.App.Models;

/// <summary>
/// Carried by ScheduledScanRunResult; no caller reads a member yet.
/// </summary>
public sealed record ScanReport;
