/*
 * Reads an autorun-style ini file, keeps only launch commands (open, shellexecute, or
 * shell\…\command keys), and scores how suspicious they are. Each command's value goes to
 * ArgumentAnalyzer.FindReferencedPayload to find a script or executable inside the target root.
 * Points are added for an interpreter launcher, a script payload, and a hidden or system payload.
 * A file with no launch command, or one that cannot be read, yields a non-suspicious assessment
 * with score zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShortcutRemover.App.Compatibility;
namespace ShortcutRemover.App.Services;
public sealed record AutorunAssessment(
    bool IsSuspicious,
    string Evidence,
    string? ReferencedPayload,
    int Score,
    bool SelectByDefault,
    string Reason);
public static class AutorunAnalyzer
{
    private static readonly string[] LaunchKeys = { "open", "shellexecute" };
    public static AutorunAssessment Analyze(string path, string targetRoot, Func<string, bool>? fileExists = null, Func<string, FileAttributes?>? getAttributes = null)
    {
        fileExists ??= FrameworkFile.Exists;
        try
        {
            var evidence = new List<string>();
            string? referencedPayload = null;
            // Base score for a file with at least one launch command. Additions from every
            // matching line add up and are capped at 100 below. For example, a cmd launcher (+35)
            // running a script (+30) gives 110, which becomes 100.
            var score = 45;
            // Only the first 500 lines are inspected.
            foreach (var line in FrameworkFile.ReadLines(path).Take(500))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith(';') || trimmed.StartsWith('#')) continue;
                var separator = trimmed.IndexOf('=');
                // Skips lines without '=' (including section headers) and lines that begin with
                // '='.
                if (separator <= 0) continue;
                var key = trimmed[..separator].Trim();
                var value = trimmed[(separator + 1)..].Trim();
                if (!(LaunchKeys.Contains(key, StringComparer.OrdinalIgnoreCase) ||
                      (key.StartsWith("shell\\", StringComparison.OrdinalIgnoreCase) &&
                       key.EndsWith("\\command", StringComparison.OrdinalIgnoreCase))) ||
                    string.IsNullOrWhiteSpace(value)) continue;
                evidence.Add(key + "=" + value);
                var payload = ArgumentAnalyzer.FindReferencedPayload(value, FrameworkPath.GetDirectoryName(path)!, targetRoot, fileExists);
                // The first payload found is reported, but each later line still adds to the
                // score.
                referencedPayload ??= payload;
                // Takes the first token of the command, stripping surrounding quotes, as the
                // launched program; a quoted program ends at its closing quote, not at a space.
                var closingQuote = value.StartsWith('"') ? value.IndexOf('"', 1) : -1;
                // Example: for "\"C:\x y\cmd.exe\" /c a.vbs" the executable is C:\x y\cmd.exe. A
                // value that is only a quoted token falls through to the split branch.
                var executable = closingQuote > 0 && closingQuote < value.Length - 1
                    ? value[1..closingQuote]
                    : (value.TrimStart().Trim('"').Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty);
                if (ThreatHeuristics.IsCommandInterpreter(executable)) score += 35;
                if (payload is not null && ThreatHeuristics.IsScriptPath(payload)) score += 30;
                if (payload is not null && fileExists(payload))
                {
                    try
                    {
                        var attributes = getAttributes is null ? FrameworkFile.GetAttributes(payload) : getAttributes(payload);
                        if (attributes.HasValue && (attributes.Value.HasFlag(FileAttributes.Hidden) || attributes.Value.HasFlag(FileAttributes.System))) score += 30;
                    } catch
                    {
                        // Metadata is advisory; a malformed attribute stream must not hide the rest of the report.
                    }
                }
            }
            score = FrameworkMath.Min(score, 100);
            // Selection by default starts at 70, so the base 45 alone never qualifies, while 45 +
            // 35 = 80 does.
            return evidence.Count == 0
                ? new AutorunAssessment(false, string.Empty, null, 0, false, string.Empty)
                : new AutorunAssessment(true, string.Join("; ", evidence), referencedPayload, score, score >= 70, score >= 70 ? "Autorun command uses a suspicious launcher or hidden payload" : "Autorun launch command requires review");
        } catch (Exception ex)
        {
            // The exception message is carried in Evidence.
            return new AutorunAssessment(false, "Could not inspect autorun file: " + ex.Message, null, 0, false, string.Empty);
        }
    }
}
