using System.Text.RegularExpressions;

namespace ShortcutRemover.App.Services;

/// <summary>
/// Rates what a shortcut's launched program is told to do; the reasons are the English evidence
/// texts of the finding.
/// </summary>
public static class LauncherCommandAnalyzer
{
    private static readonly Regex RemoteLocation = new(@"(?:https?|ftp)://|\\\\[^\\\s""]+\\", RegexOptions.IgnoreCase);
    /// <summary>
    /// cmd's command separators and grouping split tokens too, so "x.vbs&exit" still names x.vbs.
    /// </summary>
    private static readonly char[] TokenSeparators = { ' ', '\t', '\r', '\n', '"', '\'', '&', '|', '(', ')' };
    private static readonly string[] EncodedCommandSwitches = { "-e", "-enc", "-encodedcommand" };

    public static LauncherAnalysis Analyze(string target, string arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments)) return LauncherAnalysis.None;
        if (!ThreatHeuristics.IsCommandInterpreter(target))
            return ThreatHeuristics.IsScriptPath(target) ? LauncherAnalysis.Review("Script is launched with arguments") : LauncherAnalysis.None;

        if (RemoteLocation.IsMatch(arguments)) return LauncherAnalysis.High("Command interpreter opens a remote location");
        var tokens = arguments.Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries);
        // A bare "wscript" starts wscript.exe as well, so each token is tried with and without it.
        if (tokens.Any(token => ThreatHeuristics.IsCommandInterpreter(token)
                                || ThreatHeuristics.IsCommandInterpreter(token + ".exe")
                                || ThreatHeuristics.IsScriptPath(token)))
            return LauncherAnalysis.High("Command interpreter launches a second program or script");
        if (tokens.Any(token => EncodedCommandSwitches.Contains(token, StringComparer.OrdinalIgnoreCase)))
            return LauncherAnalysis.High("Command interpreter runs an encoded PowerShell command");
        return LauncherAnalysis.Review("Command interpreter is launched with arguments");
    }
}
