using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using ShortcutRemover.App.Compatibility;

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

/// <summary>
/// Containment and link checks shared by every verified open; paths compare ignoring case, as
/// Windows does.
/// </summary>
public static class PathSafety
{
    public static bool IsWithinRoot(string path, string root)
    {
        var fullPath = Trim(path);
        var fullRoot = Trim(root);
        // The separator after the root keeps a sibling such as C:\data2 out of C:\data.
        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
               || fullPath.StartsWith(fullRoot + FrameworkPath.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public static void EnsureLeaseMatchesLogicalPath(VerifiedPathLease lease)
    {
        // A final path other than the requested one, or a reparse point itself, means the item
        // was reached through a link or junction.
        if (!Trim(lease.FinalPath).Equals(Trim(lease.LogicalPath), StringComparison.OrdinalIgnoreCase)
            || lease.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("The opened item resolved through a link or junction.");
    }

    public static VerifiedPathLease OpenVerifiedDirectory(string path, string? allowedFinalRoot = null)
    {
        var lease = VerifiedPathLease.OpenDirectory(path);
        try
        {
            EnsureLeaseMatchesLogicalPath(lease);
            if (allowedFinalRoot != null && !IsWithinRoot(lease.FinalPath, allowedFinalRoot))
                throw new InvalidOperationException("The opened directory resolved outside the selected root.");
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    public static VerifiedDirectoryChain OpenOrCreateVerifiedDirectoryChain(string directory)
    {
        // Levels are collected from the directory up to its root, then opened root first, so no
        // folder is created below one that failed its check.
        var levels = new Stack<string>();
        for (string? level = FrameworkPath.GetFullPath(directory); level != null; level = FrameworkPath.GetDirectoryName(level))
            levels.Push(level);
        var opened = new List<VerifiedPathLease>();
        try
        {
            foreach (var level in levels)
            {
                FrameworkDirectory.CreateDirectory(level);
                opened.Add(OpenVerifiedDirectory(level));
            }
            return new VerifiedDirectoryChain(opened);
        }
        catch
        {
            new VerifiedDirectoryChain(opened).Dispose();
            throw;
        }
    }

    private static string Trim(string path) =>
        FrameworkPath.GetFullPath(path).TrimEnd(FrameworkPath.DirectorySeparatorChar, FrameworkPath.AltDirectorySeparatorChar);
}

/// <summary>
/// Holds each folder of a path open while the store under it is used; released deepest first.
/// </summary>
public sealed class VerifiedDirectoryChain(IReadOnlyList<VerifiedPathLease> leases) : IDisposable
{
    public void Dispose()
    {
        for (var index = leases.Count - 1; index >= 0; index--)
            leases[index].Dispose();
    }
}
