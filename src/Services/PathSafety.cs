using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace ShortcutRemover.App.Services;

public sealed record FileSnapshot(
    string FullPath,
    string FinalPath,
    string Identity,
    long Length,
    DateTime LastWriteTimeUtc,
    FileAttributes Attributes,
    string Sha256)
{
    public static FileSnapshot Capture(string path, string? allowedFinalRoot = null)
    {
        using var lease = VerifiedPathLease.OpenFileForScan(path);
        // The lease is checked against its logical path before any root test, so a path that
        // resolved elsewhere fails here first.
        PathSafety.EnsureLeaseMatchesLogicalPath(lease);
        // A null root skips containment entirely; the test uses the final resolved path, not the
        // one passed in.
        if (allowedFinalRoot != null && !PathSafety.IsWithinRoot(lease.FinalPath, allowedFinalRoot))
            throw new InvalidOperationException("The opened file resolved outside the selected scan root.");

        return new FileSnapshot(
            lease.LogicalPath,
            lease.FinalPath,
            lease.Identity,
            lease.Length,
            lease.LastWriteTimeUtc,
            lease.Attributes,
            lease.ComputeSha256());
    }
}

public sealed record DirectorySnapshot(
    string FullPath,
    string FinalPath,
    string Identity,
    DateTime LastWriteTimeUtc,
    FileAttributes Attributes)
{
    public static DirectorySnapshot Capture(string path, string? allowedFinalRoot = null)
    {
        using var lease = PathSafety.OpenVerifiedDirectory(path, allowedFinalRoot);
        // A non-directory is rejected even after the lease opens, so callers get only directory
        // snapshots.
        if (!lease.Attributes.HasFlag(FileAttributes.Directory))
            throw new InvalidOperationException("The opened item is not a directory.");

        return new DirectorySnapshot(
            lease.LogicalPath,
            lease.FinalPath,
            lease.Identity,
            lease.LastWriteTimeUtc,
            lease.Attributes);
    }
}
