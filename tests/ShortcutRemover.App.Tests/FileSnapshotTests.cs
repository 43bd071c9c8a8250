/*
 * Tests file and directory snapshots and remediation leases on real files in a temporary folder. A
 * snapshot records a file's final path, length, SHA-256 and an identity that differs between two
 * files with equal content. Paths outside the given root, symbolic links and files passed as
 * directories throw. A lease deletes a file and sets its attributes through the handle it opened.
 */
using System.Security.Cryptography;
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Tests;

public sealed class FileSnapshotTests
{
    [Fact]
    public void FileInsideTheRootGivesItsIdentityLengthAndHash()
    {
        using var folder = new TempFolder();
        var file = folder.Combine("x.bin");
        var other = folder.Combine("y.bin");
        File.WriteAllText(file, "content");
        File.WriteAllText(other, "content");

        var snapshot = FileSnapshot.Capture(file, folder.Path);

        Assert.Equal(file, snapshot.FinalPath);
        // The text "content" is 7 bytes in UTF-8.
        Assert.Equal(7, snapshot.Length);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))), snapshot.Sha256);
        // The identity repeats for the same file but differs for y.bin, which has the same bytes,
        // so it is not derived from the content.
        Assert.Equal(snapshot.Identity, FileSnapshot.Capture(file).Identity);
        Assert.NotEqual(snapshot.Identity, FileSnapshot.Capture(other).Identity);
    }

    [Fact]
    public void ItemsOutsideTheRootLinksAndFilesAsDirectoriesAreRefused()
    {
        using var folder = new TempFolder();
        var root = Directory.CreateDirectory(folder.Combine("root")).FullName;
        var outside = folder.Combine("outside.txt");
        File.WriteAllText(outside, "outside");
        var link = Path.Combine(root, "link.txt");
        File.CreateSymbolicLink(link, outside);

        Assert.Throws<InvalidOperationException>(() => FileSnapshot.Capture(outside, root));
        // The link is refused even with no root given.
        Assert.Throws<InvalidOperationException>(() => FileSnapshot.Capture(link));
        Assert.Throws<InvalidOperationException>(() => DirectorySnapshot.Capture(outside));
    }

    [Fact]
    public void RemediationLeaseDeletesAndSetsAttributesThroughItsHandle()
    {
        using var folder = new TempFolder();
        var doomed = folder.Combine("doomed.vbs");
        var kept = folder.Combine("kept.txt");
        File.WriteAllText(doomed, "payload");
        File.WriteAllText(kept, "data");

        using (var lease = VerifiedPathLease.OpenFileForRemediation(doomed))
            lease.MarkFileForDeletion();
        Assert.False(File.Exists(doomed));

        using var keptLease = VerifiedPathLease.OpenFileForRemediation(kept);
        keptLease.SetAttributes(FileAttributes.ReadOnly);
        Assert.Equal(FileAttributes.ReadOnly, keptLease.GetCurrentAttributes());
        // Hidden cannot be stored here, and the lease's read-back refuses the silent loss.
        Assert.Throws<IOException>(() => keptLease.SetAttributes(FileAttributes.Hidden));
    }
}
