using System;
using System.IO;
using System.Text.Json.Serialization;
using ShortcutRemover.App.Models;

namespace ShortcutRemover.App.Services;

/// <summary>
/// Immutable representation of one destructive-operation intent or outcome.
/// </summary>
/// <param name="RequestId">
/// Correlates ATTEMPTED and terminal journal entries emitted for the same
/// destructive request.
/// </param>
/// <param name="ReportId">Saved scan report that authorized the request.</param>
/// <param name="FindingId">
/// Selected finding, or <c>null</c> for a ReportId-scoped full restoration.
/// </param>
/// <param name="ExpectedIdentity">
/// Immutable file identity loaded from the saved scan report.
/// </param>
/// <param name="ObservedIdentity">
/// Immutable file identity read at execution time, when the file still exists.
/// </param>
/// <param name="Action">
/// Delete or quarantine for a single finding, or <c>null</c> for full
/// restoration.
/// </param>
/// <param name="Result">Phase-specific destructive-operation result.</param>
/// <param name="Error">Exception type name; never raw exception text.</param>
/// <param name="RuleIdentity">Threat-rule identity; never the threat name alone.</param>
/// <param name="OccurredAtUtc">UTC timestamp supplied by the caller.</param>
public sealed record SecurityAuditEvent(
    Guid RequestId,
    Guid ReportId,
    Guid? FindingId,
    SecurityAuditFileIdentity? ExpectedIdentity,
    SecurityAuditFileIdentity? ObservedIdentity,
    RecommendedAction? Action,
    SecurityAuditResult Result,
    SecurityAuditError Error,
    ThreatRuleIdentity? RuleIdentity,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// Immediate proof returned only after a complete journal entry has been
/// committed and its integrity tag has been issued.
/// </summary>
/// <param name="Sequence">Positive, permanent sequence in the integrity journal.</param>
/// <param name="EventId">Stored event identifier.</param>
/// <param name="EventHash">Canonical SHA-256 hash of the event payload.</param>
/// <param name="StoragePath">Versioned append-only audit-log directory.</param>
public sealed record SecurityAuditReceipt(
    long Sequence,
    Guid EventId,
    string EventHash,
    string StoragePath);

/// <summary>
/// Serialized security-audit journal entry. The hash chain and integrity tag
/// protect the complete receipt payload, including its committed sequence.
/// </summary>
/// <param name="SchemaVersion">Incompatible future schemas must increment this.</param>
/// <param name="Sequence">Positive, permanent sequence in the integrity journal.</param>
/// <param name="EventId">Stored event identifier.</param>
/// <param name="Phase">Attempt or terminal result phase.</param>
/// <param name="Event">Security-relevant destructive-operation payload.</param>
/// <param name="PreviousHash">Predecessor hash, or the explicit genesis hash.</param>
/// <param name="EventHash">Committed receipt payload hash.</param>
/// <param name="IntegrityTag">
/// Keyed HMAC over the hash chain and committed receipt payload.
/// </param>
public sealed record SecurityAuditStoredEvent(
    int SchemaVersion,
    long Sequence,
    Guid EventId,
    SecurityAuditPhase Phase,
    SecurityAuditEvent Event,
    string PreviousHash,
    string EventHash,
    string IntegrityTag);

/// <summary>
/// Outcome of a journal check. When IsValid is false, FailureSequence names the entry where
/// checking stopped, if one could be identified, and Error holds the reason.
/// </summary>
public sealed record SecurityAuditVerificationResult(
    bool IsValid,
    int EventCount,
    long LastSequence,
    long? FailureSequence,
    string? Error);

/// <summary>
/// Raised when an ATTEMPTED or terminal entry could not be committed. It derives from IOException
/// so existing IO handlers still catch it, and the message carries only the stage and request id,
/// never the inner exception's text.
/// </summary>
public sealed class SecurityAuditWriteException(
    SecurityAuditWriteStage stage,
    Guid requestId,
    Guid? findingId,
    string auditPath,
    bool isFailClosed,
    bool canRetry,
    Exception innerException)
    : IOException(
        $"Security audit {stage} could not be committed for request '{requestId:D}'.",
        innerException)
{
    public SecurityAuditWriteStage Stage { get; } = stage;

    public Guid RequestId { get; } = requestId;

    public Guid? FindingId { get; } = findingId;

    public string AuditPath { get; } = auditPath;

    /// <summary>
    /// When true, the caller must not go on with the destructive step, because an action without a
    /// committed audit entry would leave the journal incomplete.
    /// </summary>
    public bool IsFailClosed { get; } = isFailClosed;

    /// <summary>
    /// Tells the caller whether writing the same entry again may succeed, so retry logic can tell
    /// passing IO trouble from a lasting failure.
    /// </summary>
    public bool CanRetry { get; } = canRetry;
}

/// <summary>
/// Raised when the stored journal fails an integrity check. Code gives a stable category that
/// callers can switch on without parsing the message.
/// </summary>
public sealed class SecurityAuditIntegrityException(
    string code,
    string message,
    long? sequence = null,
    Exception? innerException = null)
    : IOException(message, innerException)
{
    public string Code { get; } = code;

    /// <summary>
    /// The sequence of the entry that failed the check, or null when the failure cannot be tied to
    /// a single entry.
    /// </summary>
    public long? Sequence { get; } = sequence;
}
