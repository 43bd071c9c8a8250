/*
 * Immutable verdict combining score, kind, severity, reason, evidence, recommended action and a
 * default-selection flag.
 */
using System.Collections.Generic;

namespace ShortcutRemover.App.Models;

public sealed record DetectionAssessment(int Score, FindingKind Kind, FindingSeverity Severity, string Reason, IReadOnlyList<string> Evidence, RecommendedAction Action, bool SelectByDefault);
