/*
 * Immutable totals of quarantined, repaired and failed items, with their collected error messages.
 */
using System.Collections.Generic;

namespace ShortcutRemover.App.Models;

public sealed record ActionSummary(int Quarantined, int Repaired, int Failed, IReadOnlyList<string> Errors);
