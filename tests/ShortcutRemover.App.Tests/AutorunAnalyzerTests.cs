using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Tests;

public sealed class AutorunAnalyzerTests
{
    [Fact]
    public void InterpreterLaunchingHiddenScriptIsSelectedAtFullScore()
    {
        using var root = new TempFolder();
        var autorun = root.Combine("autorun.inf");
        File.WriteAllText(autorun, "[autorun]\nopen=cmd.exe /c \"x.vbs\"\n");
        File.WriteAllText(root.Combine("x.vbs"), "payload");

        var assessment = AutorunAnalyzer.Analyze(autorun, root.Path, getAttributes: _ => FileAttributes.Hidden);

        Assert.True(assessment.IsSuspicious);
        Assert.Equal(100, assessment.Score);
        Assert.True(assessment.SelectByDefault);
        Assert.Equal(root.Combine("x.vbs"), assessment.ReferencedPayload);
    }

    [Fact]
    public void QuotedInterpreterPathWithSpaceFollowedByArgumentsCountsAsLauncher()
    {
        using var root = new TempFolder();
        var autorun = root.Combine("autorun.inf");
        File.WriteAllText(autorun, "[autorun]\nopen=\"tools dir/wscript.exe\" x.vbs\n");
        File.WriteAllText(root.Combine("x.vbs"), "payload");

        var assessment = AutorunAnalyzer.Analyze(autorun, root.Path, getAttributes: _ => FileAttributes.Normal);

        Assert.Equal(100, assessment.Score);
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

        var unreadable = AutorunAnalyzer.Analyze(root.Combine("missing.inf"), root.Path);
        Assert.False(unreadable.IsSuspicious);
        Assert.StartsWith("Could not inspect autorun file: ", unreadable.Evidence);
    }
}
