/*
 * Declares a versioned list of scan schedules with an optional integrity token, plus an
 * IOException subtype reporting actual and maximum lengths.
 */
using System.Collections.Generic;
using System.IO;
using ShortcutRemover.App.Models;

namespace ShortcutRemover.App.Services;

public sealed record ScanScheduleDocument(
    int SchemaVersion,
    IReadOnlyList<ScanSchedule> Schedules,
    string? IntegrityToken);

internal sealed class ScheduledTaskCommandTooLongException : IOException
{
    internal int ActualLength { get; }

    internal int MaximumLength { get; }
}
