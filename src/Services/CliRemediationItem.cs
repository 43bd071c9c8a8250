#nullable enable
using System;
using ShortcutRemover.App.Models;

namespace ShortcutRemover.App.Services;

/// <summary>CLI results[] 항목 구조 및 필드.</summary>
public sealed record CliRemediationItem(
    Guid FindingId,
    string Path,
    RecommendedAction Action,
    CliItemStatus Status,
    string? ErrorCode,
    string? Message,
    CliFileIdentity? ExpectedIdentity,
    CliFileIdentity? ObservedIdentity);
