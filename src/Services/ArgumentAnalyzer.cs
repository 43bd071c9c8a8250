using System;
using System.Linq;
using System.Text.RegularExpressions;
using ShortcutRemover.App.Compatibility;
namespace ShortcutRemover.App.Services;
public static class ArgumentAnalyzer
{
    /// <summary>
    /// Captures a quoted or bare path ending in a script or executable extension; a bare path
    /// stops at whitespace, and the lookahead requires the extension to end at whitespace, a quote
    /// or end of text.
    /// </summary>
    private static readonly Regex PayloadPathRegex = new(
        @"(?ix)(?<quote>\""|\')?(?<path>(?:[a-z]:)?(?(quote)[^\""\'<>|?*\r\n]|[^\s\""\'<>|?*])*?\.(?:vbs|vbe|js|jse|wsf|wsh|cmd|bat|ps1|hta|scr|com|pif|exe|dll))(?=\s|\""|\'|$)",
        RegexOptions.None,
        Regex.InfiniteMatchTimeout);
    /// <summary>
    /// Returns the first in-root candidate that exists, else the first in-root candidate, else null
    /// when nothing resolves inside targetRoot.
    /// </summary>
    public static string? FindReferencedPayload(string arguments, string shortcutDirectory, string targetRoot, Func<string, bool>? fileExists = null)
    {
        if (string.IsNullOrWhiteSpace(arguments)) return null;
        fileExists ??= FrameworkFile.Exists;
        // Batch placeholders are rewritten after environment expansion so %~dp0 and %CD% resolve
        // against the shortcut's own folder.
        var expanded = FrameworkEnvironment.ExpandEnvironmentVariables(arguments)
            .Replace("%~dp0", shortcutDirectory + FrameworkPath.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            .Replace("%CD%", shortcutDirectory, StringComparison.OrdinalIgnoreCase);
        var candidates = PayloadPathRegex
            .Matches(expanded)
            .Cast<Match>()
            .Select(match => match.Groups["path"].Value.Trim('"', '\'', ' '))
            .Where(static value => !string.IsNullOrWhiteSpace(value));
        string? firstInside = null;
        foreach (var candidate in candidates)
        {
            try
            {
                var normalized = candidate.Replace('/', FrameworkPath.DirectorySeparatorChar);
                var absolute = FrameworkPath.IsPathRooted(normalized)
                    ? FrameworkPath.GetFullPath(normalized)
                    : FrameworkPath.GetFullPath(FrameworkPath.Combine(shortcutDirectory, normalized));
                // Paths escaping the scanned root are never reported, so removal stays inside it.
                if (!PathSafety.IsWithinRoot(absolute, targetRoot)) continue;
                // Kept as a fallback so a payload already deleted still gets named.
                firstInside ??= absolute;
                if (fileExists(absolute)) return absolute;
            } catch
            {
                // Ignore malformed command fragments inside an otherwise valid shortcut.
            }
        }
        return firstInside;
    }
}
