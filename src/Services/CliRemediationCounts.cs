/*
 * Tallies remediation items by status: From copies the items into an array once, then counts six
 * statuses into separate fields, so an item with any other status adds to no field.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShortcutRemover.App.Services;

/// <summary>항목 상태별 건수를 합산하는 통계 record.</summary>
public sealed record CliRemediationCounts(
    int Planned,
    int Applied,
    int Skipped,
    int IdentityMismatch,
    int Failed,
    int Canceled)
{
    /// <summary>
    /// An empty sequence yields all zero counts.
    /// </summary>
    public static CliRemediationCounts From(IEnumerable<CliRemediationItem> items)
    {
        // Copying first lets the six Count passes share one array instead of enumerating a lazy or
        // single-use source six times.
        var all = items.ToArray();
        return new CliRemediationCounts(
            Planned: all.Count(static value => value.Status is CliItemStatus.Planned),
            Applied: all.Count(static value => value.Status is CliItemStatus.Applied),
            Skipped: all.Count(static value => value.Status is CliItemStatus.Skipped),
            IdentityMismatch: all.Count(static value => value.Status is CliItemStatus.IdentityMismatch),
            Failed: all.Count(static value => value.Status is CliItemStatus.Failed),
            Canceled: all.Count(static value => value.Status is CliItemStatus.Canceled));
    }
}
