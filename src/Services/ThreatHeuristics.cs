/*
 * Scores one shortcut's launch metadata and surroundings to decide whether it looks like a
 * shortcut-virus launcher. EvaluateShortcut adds fixed weights for interpreter or script targets,
 * the LauncherCommandAnalyzer verdict, hidden payloads or targets, hidden items of the same name,
 * root placement and decoy double extensions. Below 45 the result is a broken-shortcut note or
 * null; otherwise score, severity, title and action depend on whether a concrete signal, one of
 * the hidden, decoy or High-confidence launcher checks, was found. The public helpers and
 * GetSeverity reuse the same extension sets and thresholds.
 */
using ShortcutRemover.App.Models;
using ShortcutRemover.App.Compatibility;

namespace ShortcutRemover.App.Services;

public static class ThreatHeuristics
{
    private static readonly HashSet<string> CommandInterpreters = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe",
        "powershell.exe",
        "pwsh.exe",
        "wscript.exe",
        "cscript.exe",
        "mshta.exe",
        "rundll32.exe",
        "regsvr32.exe",
        "wmic.exe",
        "certutil.exe",
        "bitsadmin.exe",
        "msiexec.exe"
    };

    private static readonly HashSet<string> ScriptExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".cmd", ".bat", ".ps1", ".hta"
    };

    /// <summary>
    /// Script extensions plus executable and library types, for judging referenced payload files.
    /// </summary>
    public static readonly HashSet<string> SuspiciousPayloadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".cmd", ".bat",
        ".ps1", ".hta", ".scr", ".com", ".pif", ".exe", ".dll"
    };

    public static DetectionAssessment? EvaluateShortcut(ShortcutContext context)
    {
        var reasons = new List<string>();
        var score = 0;

        // Environment variables are expanded first, so %SystemRoot%\System32\cmd.exe becomes
        // cmd.exe.
        var target = FrameworkPath.GetFileName(FrameworkEnvironment.ExpandEnvironmentVariables(context.Metadata.TargetPath));
        var targetExtension = FrameworkPath.GetExtension(target);

        // Interpreter names take precedence; a script extension counts only when the target is not
        // a listed interpreter.
        if (CommandInterpreters.Contains(target))
        {
            score += 5;
            reasons.Add($"Launches command interpreter: {target}");
        }
        else if (ScriptExtensions.Contains(targetExtension))
        {
            score += 10;
            reasons.Add($"Directly launches script: {targetExtension}");
        }

        var launcher = LauncherCommandAnalyzer.Analyze(target, context.Metadata.Arguments);
        if (launcher.Confidence == LauncherConfidence.Review)
        {
            score += 40;
            reasons.Add(string.IsNullOrWhiteSpace(launcher.Reason)
                ? "Command metadata requires manual review"
                : launcher.Reason);
        }
        else if (launcher.Confidence == LauncherConfidence.High)
        {
            score += 70;
            reasons.Add(string.IsNullOrWhiteSpace(launcher.Reason)
                ? "Uses a structured remote-content or execution chain"
                : launcher.Reason);
        }

        if (context.ReferencedPayloadExists)
        {
            score += 5;
            reasons.Add($"References payload: {FrameworkPath.GetFileName(context.ReferencedPayloadPath)}");
        }

        if (context.ReferencedPayloadHidden)
        {
            score += 35;
            reasons.Add("Referenced payload is hidden or marked as a system file");
        }

        if (context.TargetIsHidden)
        {
            score += 25;
            reasons.Add("Shortcut target is hidden or marked as a system file");
        }

        if (context.HasMatchingHiddenItem)
        {
            score += 45;
            reasons.Add("Shortcut name matches hidden user data beside it");
        }

        if (context.IsInTargetRoot)
        {
            score += 5;
            reasons.Add("Shortcut is located in the drive root");
        }

        if (LooksLikeDoubleExtension(context.ShortcutPath))
        {
            score += 30;
            reasons.Add("Filename disguises a shortcut as another file type");
        }

        // For example, cmd.exe (5) plus a Review verdict (40) reaches 45 and continues, while
        // adding only root placement (5) stays at 10 and ends here.
        if (score < 45)
        {
            // Keep raw diagnostics visible only when they are distinctly informative.
            if (!context.TargetExists && !string.IsNullOrWhiteSpace(context.Metadata.TargetPath))
            {
                // The collected reasons are dropped; a missing target is reported alone with score
                // 20, which GetSeverity also maps to Low.
                return new DetectionAssessment(
                    20,
                    FindingKind.BrokenShortcut,
                    FindingSeverity.Low,
                    "Broken shortcut",
                    new[] { "The shortcut target does not exist" },
                    RecommendedAction.Review,
                    false);
            }

            return null;
        }

        var hasConcreteThreatSignal = context.ReferencedPayloadHidden ||
                                      context.TargetIsHidden ||
                                      context.HasMatchingHiddenItem ||
                                      LooksLikeDoubleExtension(context.ShortcutPath) ||
                                      launcher.Confidence == LauncherConfidence.High;
        if (!hasConcreteThreatSignal)
        {
            // Without a concrete signal the finding is limited to 60, which keeps it below the
            // thresholds for High severity and the likely-launcher title.
            score = FrameworkMath.Min(score, 60);
        }

        score = FrameworkMath.Min(score, 100);
        // Example: a hidden payload (35) and a matching hidden item (45) give 80, which is High
        // severity, titled likely launcher, with action Remove and the final flag set, as the
        // score is at least 70.
        return new DetectionAssessment(
            score,
            FindingKind.MaliciousShortcut,
            GetSeverity(score),
            score >= 80 ? "Likely shortcut-virus launcher" : "Suspicious shortcut launcher",
            reasons,
            hasConcreteThreatSignal ? RecommendedAction.Remove : RecommendedAction.Review,
            hasConcreteThreatSignal && score >= 70);
    }

    public static bool IsSuspiciousPayloadExtension(string path)
    {
        return SuspiciousPayloadExtensions.Contains(FrameworkPath.GetExtension(path));
    }

    public static bool IsScriptPath(string path)
    {
        return ScriptExtensions.Contains(FrameworkPath.GetExtension(path));
    }

    public static bool IsCommandInterpreter(string path)
    {
        // Surrounding quotes and spaces are trimmed first, so a quoted full path to cmd.exe still
        // matches.
        return CommandInterpreters.Contains(FrameworkPath.GetFileName(path.Trim('"', '\'', ' ')));
    }

    public static FindingSeverity GetSeverity(int score)
    {
        // Arms are tested from the top, so 50 is Medium and 95 is Critical.
        return score switch
        {
            >= 90 => FindingSeverity.Critical,
            >= 70 => FindingSeverity.High,
            >= 45 => FindingSeverity.Medium,
            >= 20 => FindingSeverity.Low,
            _ => FindingSeverity.Information
        };
    }

    private static bool LooksLikeDoubleExtension(string shortcutPath)
    {
        // Strips the last extension of any kind, so report.pdf.lnk yields report.pdf and the decoy
        // .pdf.
        var nameWithoutShortcutExtension = FrameworkPath.GetFileNameWithoutExtension(shortcutPath);
        var decoyExtension = FrameworkPath.GetExtension(nameWithoutShortcutExtension);
        return decoyExtension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
               || decoyExtension.Equals(".doc", StringComparison.OrdinalIgnoreCase)
               || decoyExtension.Equals(".docx", StringComparison.OrdinalIgnoreCase)
               || decoyExtension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
               || decoyExtension.Equals(".png", StringComparison.OrdinalIgnoreCase)
               || decoyExtension.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
               || decoyExtension.Equals(".zip", StringComparison.OrdinalIgnoreCase);
    }
}
