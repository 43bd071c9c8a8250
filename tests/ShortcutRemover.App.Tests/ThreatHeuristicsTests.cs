/*
 * Tests how ThreatHeuristics rates shortcuts and how LauncherCommandAnalyzer rates launch
 * commands. Every shortcut is built by one helper at a fixed Photos.lnk path, so each case changes
 * only the target, the arguments and the flags it names. The cases cover critical removal, no
 * finding, a broken shortcut, and a capped review. A theory traces each branch of the launcher
 * analysis.
 */
using ShortcutRemover.App.Models;
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Tests;

public sealed class ThreatHeuristicsTests
{
    /// <summary>
    /// The positional false and empty-string arguments are the same in every case; only inRoot,
    /// targetExists and matchingHiddenItem vary.
    /// </summary>
    private static ShortcutContext Shortcut(string target, string arguments, bool inRoot = true, bool targetExists = true, bool matchingHiddenItem = false) =>
        new(Path.Combine(Path.GetTempPath(), "drive", "Photos.lnk"),
            new ShortcutMetadata(target, arguments, string.Empty, string.Empty),
            inRoot, targetExists, false, matchingHiddenItem, string.Empty, false, false);

    [Fact]
    public void ShortcutVirusLauncherIsCriticalAndSelectedForRemoval()
    {
        // cmd starts a script through wscript, then opens explorer on Photos, with a hidden item
        // matching the shortcut. This is rated Critical and selected for removal.
        var assessment = ThreatHeuristics.EvaluateShortcut(Shortcut(
            "cmd.exe",
            "/c start wscript.exe /e:VBScript.Encode x.vbs & start explorer Photos & exit",
            matchingHiddenItem: true));

        Assert.NotNull(assessment);
        Assert.Equal(FindingKind.MaliciousShortcut, assessment.Kind);
        Assert.Equal(FindingSeverity.Critical, assessment.Severity);
        Assert.Equal(RecommendedAction.Remove, assessment.Action);
        Assert.True(assessment.SelectByDefault);
    }

    [Fact]
    public void PlainBrokenAndReviewOnlyShortcutsAreRatedByTheirSignals()
    {
        // With no arguments and an existing target, nothing is reported.
        Assert.Null(ThreatHeuristics.EvaluateShortcut(Shortcut("notepad.exe", string.Empty)));

        // A target that neither exists nor lies in the root is rated as a Low broken shortcut.
        var broken = ThreatHeuristics.EvaluateShortcut(Shortcut("report.docx", string.Empty, inRoot: false, targetExists: false));
        Assert.NotNull(broken);
        Assert.Equal(FindingKind.BrokenShortcut, broken.Kind);
        Assert.Equal(FindingSeverity.Low, broken.Severity);

        // A Review-only launcher in the drive root is capped at Medium and left for the user.
        var review = ThreatHeuristics.EvaluateShortcut(Shortcut("cmd.exe", "/c dir"));
        Assert.NotNull(review);
        Assert.Equal(FindingSeverity.Medium, review.Severity);
        Assert.Equal(RecommendedAction.Review, review.Action);
        Assert.False(review.SelectByDefault);
    }

    /// <summary>
    /// Traced through Analyze: blank arguments give None. A URL or \\host\share\ is a remote
    /// location. "wscript&amp;exit" splits at &amp; into wscript, which with .exe added is an
    /// interpreter. The quoted run.vbs is a script token. -EnC matches case-insensitively. /c dir
    /// falls through to Review. setup.vbs is a script but no interpreter, so Review. notepad.exe is
    /// neither, so None.
    /// </summary>
    [Theory]
    [InlineData("cmd.exe", " ", LauncherConfidence.None)]
    [InlineData("cmd.exe", "/c start https://example.invalid/a", LauncherConfidence.High)]
    [InlineData("cmd.exe", @"/c copy \\host\share\a.txt .", LauncherConfidence.High)]
    [InlineData("cmd.exe", "/c start wscript&exit", LauncherConfidence.High)]
    [InlineData("cmd.exe", "/c \"run.vbs\"", LauncherConfidence.High)]
    [InlineData("powershell.exe", "-NoProfile -EnC SQBFAFgA", LauncherConfidence.High)]
    [InlineData("cmd.exe", "/c dir", LauncherConfidence.Review)]
    [InlineData("setup.vbs", "/quiet", LauncherConfidence.Review)]
    [InlineData("notepad.exe", "readme.txt", LauncherConfidence.None)]
    public void LauncherCommandAnalyzerRatesEachKindOfLaunch(string target, string arguments, LauncherConfidence expected)
    {
        var analysis = LauncherCommandAnalyzer.Analyze(target, arguments);

        Assert.Equal(expected, analysis.Confidence);
        // The reason is empty exactly when the confidence is None.
        Assert.Equal(expected == LauncherConfidence.None, analysis.Reason.Length == 0);
    }
}
