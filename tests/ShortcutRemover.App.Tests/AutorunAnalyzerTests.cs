/*
 * Tests AutorunAnalyzer on autorun.inf files written into a temporary folder. A launch line that
 * runs an interpreter on a script scores 100, is selected, and names the payload. A file with no
 * launch keys, or one that cannot be read, is not suspicious.
 */
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Tests;

public sealed class AutorunAnalyzerTests
{
    /// <summary>
    /// One row uses cmd with a quoted script, the other a quoted interpreter path with a space.
    /// Both reach the same payload.
    /// </summary>
    [Theory]
    [InlineData("open=cmd.exe /c \"x.vbs\"", FileAttributes.Hidden)]
    [InlineData("open=\"tools dir/wscript.exe\" x.vbs", FileAttributes.Normal)]
    public void InterpreterLaunchingScriptIsSelectedAtFullScore(string launchLine, FileAttributes payloadAttributes)
    {
        using var root = new TempFolder();
        var autorun = root.Combine("autorun.inf");
        File.WriteAllText(autorun, "[autorun]\n" + launchLine + "\n");
        File.WriteAllText(root.Combine("x.vbs"), "payload");

        // getAttributes replaces the real attribute read, and a Normal payload still scores the
        // full 100.
        var assessment = AutorunAnalyzer.Analyze(autorun, root.Path, getAttributes: _ => payloadAttributes);

        Assert.True(assessment.IsSuspicious);
        Assert.Equal(100, assessment.Score);
        Assert.True(assessment.SelectByDefault);
        Assert.Equal(root.Combine("x.vbs"), assessment.ReferencedPayload);
    }

    [Fact]
    public void FileWithoutLaunchKeysOrUnreadableFileIsNotSuspicious()
    {
        using var root = new TempFolder();
        var autorun = root.Combine("autorun.inf");
        File.WriteAllText(autorun, "[autorun]\nicon=drive.ico\nlabel=USB\n");

        var plain = AutorunAnalyzer.Analyze(autorun, root.Path);
        Assert.False(plain.IsSuspicious);
        Assert.Equal(0, plain.Score);

        // A missing file gives an evidence message rather than an exception.
        var unreadable = AutorunAnalyzer.Analyze(root.Combine("missing.inf"), root.Path);
        Assert.False(unreadable.IsSuspicious);
        Assert.StartsWith("Could not inspect autorun file: ", unreadable.Evidence);
    }
}
