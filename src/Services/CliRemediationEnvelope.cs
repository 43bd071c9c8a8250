/*
 * Defines the result record for a report remediation. Create fills in the fixed schema and
 * operation names, derives counts from the items and stamps the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ShortcutRemover.App.Models;

namespace ShortcutRemover.App.Services;

/// <summary>
/// Error defaults to null, and CliJson's options then leave it out of the JSON.
/// </summary>
public sealed record CliRemediationEnvelope(
    string Schema,
    string Operation,
    CliRemediationMode Mode,
    Guid RequestId,
    Guid ReportId,
    CliOperationStatus Status,
    ThreatRuleIdentity RuleIdentity,
    CliRemediationCounts Counts,
    IReadOnlyList<CliRemediationItem> Items,
    DateTimeOffset CreatedAtUtc,
    CliError? Error = null)
{
    /// <summary>
    /// Create writes these into every envelope, but the constructor accepts any strings.
    /// </summary>
    public const string CurrentSchema = "shortcut-remover.cli/v1";
    public const string RemediateOperation = "remediate_report";

    public static CliRemediationEnvelope Create(
        CliRemediationMode mode,
        Guid requestId,
        Guid reportId,
        CliOperationStatus status,
        ThreatRuleIdentity ruleIdentity,
        IReadOnlyList<CliRemediationItem> items,
        CliError? error = null)
    {
        // Counts are computed from the same items list stored in Items, so the two agree.
        return new CliRemediationEnvelope(
            CurrentSchema,
            RemediateOperation,
            mode,
            requestId,
            reportId,
            status,
            ruleIdentity,
            CliRemediationCounts.From(items),
            items,
            DateTimeOffset.UtcNow,
            error);
    }
}
