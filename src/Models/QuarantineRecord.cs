/*
 * Immutable entry for a quarantined file, holding both paths, its SHA-256 hash, size, original
 * attributes and state; RestoredAt may be null, and IntegrityTag defaults to null when omitted.
 */
using System;
using System.IO;

namespace ShortcutRemover.App.Models;

public sealed record QuarantineRecord(Guid Id, string OriginalPath, string QuarantinePath, string Sha256, long FileSize, FileAttributes OriginalAttributes, DateTimeOffset QuarantinedAt, DateTimeOffset? RestoredAt, string DetectionName, string State, string? IntegrityTag = null);
