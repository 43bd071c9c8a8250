/*
 * Tests how FindReferencedPayload picks a script out of launch arguments. It is given two folder
 * paths and a callback that says whether a candidate file exists.
 */
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Tests;

public sealed class ArgumentAnalyzerTests
{
    [Fact]
    public void FindsQuotedPayloadBesideTheShortcut()
    {
        using var root = new TempFolder();
        var payload = root.Combine("x.vbs");

        // cmd's %~dp0 prefix, inside quotes, resolves to the given folder, which gives root/x.vbs.
        var found = ArgumentAnalyzer.FindReferencedPayload("/c start \"%~dp0x.vbs\"", root.Path, root.Path, path => path == payload);

        Assert.Equal(payload, found);
    }

    [Fact]
    public void BarePayloadAfterInterpreterSwitchesIsResolvedAlone()
    {
        using var root = new TempFolder();

        // The /b and /nologo switches are passed over. x.vbs is returned even though the callback
        // reports no file at all.
        Assert.Equal(root.Combine("x.vbs"), ArgumentAnalyzer.FindReferencedPayload("wscript /b /nologo x.vbs", root.Path, root.Path, _ => false));
    }

    [Fact]
    public void IgnoresPayloadsOutsideTheRootAndPrefersOneThatExists()
    {
        using var root = new TempFolder();
        var drive = root.Combine("drive");
        var present = Path.Combine(drive, "b.vbs");

        // The ../ path leaves the drive folder, so nothing is returned, even though the callback
        // says every file exists.
        Assert.Null(ArgumentAnalyzer.FindReferencedPayload("\"../outside.vbs\"", drive, drive, _ => true));
        // Of the two candidates, b.vbs exists and wins over a.vbs, which comes first.
        Assert.Equal(present, ArgumentAnalyzer.FindReferencedPayload("a.vbs b.vbs", drive, drive, path => path == present));
    }
}
