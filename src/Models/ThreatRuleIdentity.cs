/*
 * Immutable record identifying one threat-rule set: its sequence, version, rule and package
 * SHA-256 hashes, validity times, key id, source and status.
 */
using System;

namespace ShortcutRemover.App.Models;

public sealed record ThreatRuleIdentity(
    ulong Sequence,
    string DefinitionVersion,
    string RulesSha256,
    string PackageSha256,
    DateTimeOffset PublishedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string KeyId,
    ThreatRuleSource Source,
    ThreatRuleStatus Status,
    string? DiagnosticCode = null);
