/*
 * Two immutable records hold what a scheduled task registration needs: the executable to launch,
 * its frequency, weekday and local time, and the power, idle, wake and instance conditions for
 * each run.
 */
using System;
using ShortcutRemover.App.Models;

namespace ShortcutRemover.App.Services
{
    internal sealed record ScheduledTaskExecutionPolicy(
        bool StartWhenAvailable,
        bool DisallowStartIfOnBatteries,
        bool StopIfGoingOnBatteries,
        bool RunOnlyIfIdle,
        bool WakeToRun,
        string MultipleInstancesPolicy);

    internal sealed record ScheduledTaskRegistration(
        string ExecutablePath,
        ScanScheduleFrequency Frequency,
        DayOfWeek DayOfWeek,
        TimeSpan LocalTime,
        ScheduledTaskExecutionPolicy Policy);
}
