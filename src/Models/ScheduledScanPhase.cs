/*
 * Three scheduled-scan phases, declared from Starting through Completed.
 */
namespace ShortcutRemover.App.Models;

public enum ScheduledScanPhase
{
    Starting,
    Scanning,
    Completed
}
