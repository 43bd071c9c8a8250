/*
 * Groups an optional audit phase, optional request and finding Guids, and a path string.
 */
using System;

namespace ShortcutRemover.App.Services
{
    /// <summary>
    /// As a positional record, two instances are equal when all four values match.
    /// </summary>
    internal sealed record SecurityAuditFaultContext(SecurityAuditPhase? Phase, Guid? RequestId, Guid? FindingId, string Path);
}
