/*
 * Immutable records and enums describing security audit data: an observed file's identity, an
 * error, phase or write stage, outcome, and presence state.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace ShortcutRemover.App.Services;

/// <summary>
/// Records compare by value, so two observations are equal only when all eight fields, nulls
/// included, match.
/// </summary>
public sealed record SecurityAuditFileIdentity(
    string Path,
    SecurityAuditObservationState State,
    string? FinalPath,
    string? FileIdentity,
    string? Sha256,
    long? Length,
    DateTimeOffset? LastWriteTimeUtc,
    FileAttributes? Attributes);

public sealed record SecurityAuditError(
    string Type,
    string Code,
    string Message);

public enum SecurityAuditPhase
{
    Attempted,
    Terminal
}

public enum SecurityAuditWriteStage
{
    Attempted,
    Terminal
}

public enum SecurityAuditResult
{
    Pending,
    Succeeded,
    Failed
}

public enum SecurityAuditObservationState
{
    Present,
    Missing
}
