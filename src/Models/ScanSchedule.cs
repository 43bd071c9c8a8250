/*
 * Immutable scan schedule: target, depth, frequency, weekday and local time, with a nullable
 * last-run time and exit code.
 */
using System;

namespace ShortcutRemover.App.Models;

public sealed record ScanSchedule(
    Guid Id,
    string Name,
    string TargetPath,
    ScanDepth Depth,
    ScanScheduleFrequency Frequency,
    DayOfWeek DayOfWeek,
    TimeSpan LocalTime,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastRunAt,
    int? LastExitCode);
