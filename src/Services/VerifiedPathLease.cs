/*
 * Opens a file or directory by path without following reparse points and holds its handle. At open
 * time it records the final path, a volume-plus-index identity, the attributes, the link count and
 * the last write time. The Get* methods read the same values again through the handle, and
 * hashing, copying, reading, attribute changes and deletion marking also act through that handle,
 * so they reach the object that was opened. The openers differ in access and share mode, and
 * Dispose closes the handle.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using ShortcutRemover.App.Compatibility;

namespace ShortcutRemover.App.Services;

public sealed class VerifiedPathLease : IDisposable
{
    /// <summary>
    /// Among the openers, DeleteAccess comes only from OpenFileForRemediation and
    /// FileWriteAttributes only from OpenDirectoryForRemediation, so MarkFileForDeletion and
    /// SetAttributes need a lease from those. GenericRead, which the byte readers need, comes only
    /// from the two file openers.
    /// </summary>
    private const uint GenericRead = 0x80000000, DeleteAccess = 0x00010000, FileListDirectory = 0x00000001, FileReadAttributes = 0x00000080, FileWriteAttributes = 0x00000100;
    private const uint OpenExisting = 3, FileFlagBackupSemantics = 0x02000000, FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileAttributeNormal = 0x00000080;
    private const int FileDispositionInfo = 4, FileBasicInfo = 0;
    private readonly SafeFileHandle _handle;

    private VerifiedPathLease(SafeFileHandle handle, string logicalPath)
    {
        _handle = handle;
        LogicalPath = FrameworkPath.GetFullPath(logicalPath);
        // If any lookup here throws, the constructor fails and the handle is not stored;
        // FromOpenedHandle disposes it in that case.
        FinalPath = GetFinalPath(handle);
        // One information read feeds the four recorded values below, so they describe the same
        // moment.
        var info = GetInformation(handle);
        Identity = FormatIdentity(info);
        Attributes = (FileAttributes)info.FileAttributes;
        LinkCount = info.NumberOfLinks;
        LastWriteTimeUtc = FromFileTime(info.LastWriteTime);
    }

    public string LogicalPath { get; }
    public string FinalPath { get; }
    public string Identity { get; }
    public FileAttributes Attributes { get; }
    public uint LinkCount { get; }
    public DateTime LastWriteTimeUtc { get; }
    /// <summary>
    /// Queried from the handle on each access, not recorded at open.
    /// </summary>
    public long Length => FrameworkRandomAccess.GetLength(_handle);

    public static VerifiedPathLease OpenDirectory(string path)
    {
        // CreateFileW needs FileFlagBackupSemantics to open a directory, and
        // FileFlagOpenReparsePoint opens a junction or symbolic link itself rather than its
        // target. Sharing ReadWrite lets others keep writing while this lease is held.
        var handle = CreateFileW(FrameworkPath.GetFullPath(path), FileListDirectory | FileReadAttributes, FileShare.ReadWrite, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not safely open directory: " + path);
        return FromOpenedHandle(handle, path);
    }

    public static VerifiedPathLease OpenDirectoryForScan(string path)
    {
        // Sharing only Read makes other opens that ask for write or delete access fail while the
        // lease is held.
        var handle = CreateFileW(FrameworkPath.GetFullPath(path), FileListDirectory | FileReadAttributes, FileShare.Read, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not safely pin scan directory: " + path);
        return FromOpenedHandle(handle, path);
    }

    public static VerifiedPathLease OpenFileForScan(string path)
    {
        var handle = CreateFileW(FrameworkPath.GetFullPath(path), GenericRead | FileReadAttributes, FileShare.Read, IntPtr.Zero, OpenExisting, FileFlagOpenReparsePoint | FileAttributeNormal, IntPtr.Zero);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not safely open file: " + path);
        return FromOpenedHandle(handle, path);
    }

    public static VerifiedPathLease OpenDirectoryForRemediation(string path)
    {
        var handle = CreateFileW(FrameworkPath.GetFullPath(path), FileListDirectory | FileWriteAttributes | FileReadAttributes, FileShare.Read, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not lock the directory for attribute repair: " + path);
        return FromOpenedHandle(handle, path);
    }

    public static VerifiedPathLease OpenFileForRemediation(string path)
    {
        var handle = CreateFileW(FrameworkPath.GetFullPath(path), GenericRead | DeleteAccess | FileReadAttributes, FileShare.Read, IntPtr.Zero, OpenExisting, FileFlagOpenReparsePoint | FileAttributeNormal, IntPtr.Zero);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not lock the item for remediation: " + path);
        return FromOpenedHandle(handle, path);
    }

    /// <summary>
    /// Every opener hands its handle here, so a handle whose lookups fail is closed, not leaked.
    /// </summary>
    private static VerifiedPathLease FromOpenedHandle(SafeFileHandle handle, string path)
    {
        try { return new VerifiedPathLease(handle, path); }
        catch { handle.Dispose(); throw; }
    }

    public void MarkFileForDeletion()
    {
        // Deletion through the handle targets the same object the lease examined. The name goes
        // away once the last handle to it, this one included, is closed.
        var disposition = new FileDispositionInformation { DeleteFile = true };
        if (!SetFileInformationByHandle(_handle, FileDispositionInfo, ref disposition, Marshal.SizeOf<FileDispositionInformation>()))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "The verified source could not be removed from its original location.");
    }

    public FileAttributes GetCurrentAttributes() => (FileAttributes)GetInformation(_handle).FileAttributes;
    public DateTime GetCurrentLastWriteTimeUtc() => FromFileTime(GetInformation(_handle).LastWriteTime);
    public string GetCurrentIdentity() => FormatIdentity(GetInformation(_handle));

    public void SetAttributes(FileAttributes attributes)
    {
        var normalized = NormalizeAttributesForWrite(attributes);
        // Directory and ReparsePoint are stripped from the value written, but the read-back is
        // compared with normalized, which keeps them. For a directory that has Hidden, System and
        // Directory set, passing Directory writes Normal and the read-back Directory matches. The
        // second normalization turns a value left at 0 by the stripping into Normal.
        var desired = NormalizeAttributesForWrite(normalized & ~FileAttributes.Directory & ~FileAttributes.ReparsePoint);
        // The timestamp fields stay zero, which this call treats as leaving them unchanged.
        var information = new FileBasicInformation { FileAttributes = (uint)desired };
        if (!SetFileInformationByHandle(_handle, FileBasicInfo, ref information, Marshal.SizeOf<FileBasicInformation>()))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "The verified file attributes could not be changed.");
        if (GetCurrentAttributes() != normalized) throw new IOException("The verified file attributes did not match the requested value after the update.");
    }

    internal static FileAttributes NormalizeAttributesForWrite(FileAttributes attributes)
        => attributes == 0 ? FileAttributes.Normal : attributes == FileAttributes.Normal ? attributes : attributes & ~FileAttributes.Normal;

    public string ComputeSha256()
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        byte[] buffer = new byte[128 * 1024];
        long offset = 0;
        while (true)
        {
            // Positional reads start at offset 0 and move forward by each count until a read of 0
            // marks the end.
            int read = FrameworkRandomAccess.Read(_handle, buffer, offset);
            if (read == 0) break;
            hash.AppendData(buffer, 0, read);
            offset += read;
        }
        return FrameworkConvert.ToHexString(hash.GetHashAndReset());
    }

    public async Task CopyToAsync(Stream destination, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[128 * 1024];
        long offset = 0;
        while (true)
        {
            int read = await FrameworkRandomAccess.ReadAsync(_handle, buffer, offset, cancellationToken);
            if (read == 0) break;
            await FrameworkStreamExtensions.WriteAsync(destination, buffer.AsMemory(0, read), cancellationToken);
            offset += read;
        }
    }

    public byte[] ReadAllBytes(int maximumBytes)
    {
        long length = Length;
        // The size is checked before allocating, so with maximumBytes 4096 a 5000-byte file throws
        // here. A file that shrinks after the check ends in EndOfStreamException, and one that
        // grows is read only up to the checked length.
        if (length < 0 || length > maximumBytes) throw new InvalidDataException("The verified file is larger than the permitted metadata size.");
        var bytes = new byte[checked((int)length)];
        int total = 0;
        while (total < bytes.Length)
        {
            int read = FrameworkRandomAccess.Read(_handle, bytes.AsSpan(total), total);
            if (read == 0) throw new EndOfStreamException("The verified file ended unexpectedly.");
            total += read;
        }
        return bytes;
    }

    public void Dispose() => _handle.Dispose();

    private static string GetFinalPath(SafeFileHandle handle)
    {
        int capacity = 512;
        while (true)
        {
            var builder = new StringBuilder(capacity);
            // A result of at least capacity is the needed size including the terminating null, so
            // the loop retries with a larger buffer. A 600-character path first returns 601, and
            // the second pass uses 602.
            uint length = GetFinalPathNameByHandleW(handle, builder, (uint)capacity, 0);
            if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not resolve the final path of an opened item.");
            if (length < capacity) return NormalizeKernelPath(builder.ToString());
            capacity = checked((int)length + 1);
        }
    }

    private static string NormalizeKernelPath(string path)
    {
        // Removes the extended-length prefix: \\?\C:\a.txt becomes C:\a.txt, and
        // \\?\UNC\host\share\a.txt becomes \\host\share\a.txt.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path[8..];
        return path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase) ? path[4..] : path;
    }

    private static ByHandleFileInformation GetInformation(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out var information)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not read the stable identity of an opened item.");
        return information;
    }

    private static string FormatIdentity(ByHandleFileInformation info)
    {
        // Volume serial 0x1A2B3C4D with index halves 1 and 2 gives 1A2B3C4D:0000000100000002.
        ulong index = ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow;
        return $"{info.VolumeSerialNumber:X8}:{index:X16}";
    }

    private static DateTime FromFileTime(FileTimeNative value)
        => DateTime.FromFileTimeUtc(((long)value.High << 32) | value.Low);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder filePath, uint filePathSize, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, ref FileDispositionInformation fileInformation, int bufferSize);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, ref FileBasicInformation fileInformation, int bufferSize);

    /// <summary>
    /// Field order and types follow the native layout that GetFileInformationByHandle fills.
    /// </summary>
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public FileTimeNative CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }
    private struct FileTimeNative { public uint Low, High; }
    private struct FileBasicInformation
    {
        public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        public uint FileAttributes;
    }
    /// <summary>
    /// Marshalled as a four-byte BOOL so the structure size matches the size passed with it.
    /// </summary>
    private struct FileDispositionInformation { [MarshalAs(UnmanagedType.Bool)] public bool DeleteFile; }
}
