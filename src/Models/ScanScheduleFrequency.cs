/*
 * How often a scheduled scan repeats, daily or weekly.
 */
namespace ShortcutRemover.App.Models;

public enum ScanScheduleFrequency
{
    Daily,
    Weekly
}
