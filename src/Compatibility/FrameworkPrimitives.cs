/*
 * Static classes that forward hashing, HMAC, random-byte, path, file, directory, environment,
 * conversion, math, random-access, stream and OS checks to the matching .NET APIs, under one set
 * of names. Span-based overloads copy their input into arrays and call the array overloads. Where
 * that copy holds a key or random bytes, it is overwritten with zeros afterwards by
 * FrameworkCryptographicOperations.ZeroMemory. No type keeps state between calls.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace ShortcutRemover.App.Compatibility;

public static class FrameworkSHA256
{
    /// <summary>
    /// Each call returns a new instance that the caller must dispose, as the HashData overloads
    /// below do with using.
    /// </summary>
    public static SHA256 Create() =>
        SHA256.Create();

    /// <summary>
    /// Hashes the whole array in one shot with a short-lived instance and returns the 32-byte
    /// digest. A null array throws before any instance is created.
    /// </summary>
    public static byte[] HashData(byte[] source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        using var algorithm = Create();
        return algorithm.ComputeHash(source);
    }

    public static byte[] HashData(ReadOnlySpan<byte> source) =>
        HashData(source.ToArray());

    /// <summary>
    /// Reads from the stream's current position to its end. The stream is neither rewound nor
    /// closed here.
    /// </summary>
    public static byte[] HashData(Stream source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        using var algorithm = Create();
        return algorithm.ComputeHash(source);
    }
}

public static class FrameworkHMACSHA256
{
    /// <summary>
    /// Keys a fresh HMACSHA256 with the given bytes and returns the 32-byte tag. The key is
    /// null-checked first, then the source.
    /// </summary>
    public static byte[] HashData(byte[] key, byte[] source)
    {
        if (key is null)
            throw new ArgumentNullException(nameof(key));

        if (source is null)
            throw new ArgumentNullException(nameof(source));

        using var algorithm = new HMACSHA256(key);
        return algorithm.ComputeHash(source);
    }

    /// <summary>
    /// Copies the key span into an array for the array overload. That copy is zeroed in finally, so
    /// the key bytes are wiped from it even when hashing throws.
    /// </summary>
    public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
    {
        var keyBytes = key.ToArray();
        try
        {
            return HashData(keyBytes, source.ToArray());
        }
        finally
        {
            FrameworkCryptographicOperations.ZeroMemory(keyBytes);
        }
    }
}

public static class FrameworkRandomNumberGenerator
{
    public static System.Security.Cryptography.RandomNumberGenerator Create() =>
        System.Security.Cryptography.RandomNumberGenerator.Create();

    /// <summary>
    /// Returns a new array of count cryptographically random bytes. Zero gives an empty array, and
    /// a negative count throws ArgumentOutOfRangeException before anything is allocated.
    /// </summary>
    public static byte[] GetBytes(int count)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        var bytes = new byte[count];
        using var generator = Create();
        generator.GetBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Generates a temporary array of the destination's length, copies it across, then zeroes the
    /// temporary in finally. The random bytes are left only in the destination.
    /// </summary>
    public static void Fill(Span<byte> destination)
    {
        var bytes = GetBytes(destination.Length);
        try
        {
            bytes.AsSpan().CopyTo(destination);
        }
        finally
        {
            FrameworkCryptographicOperations.ZeroMemory(bytes);
        }
    }
}

public static class FrameworkCryptographicOperations
{
    /// <summary>
    /// Compares equal-length spans by OR-ing the XOR of every byte pair into one accumulator, so
    /// the loop visits all bytes wherever a difference occurs. For example, {1,2} vs {1,3} gives
    /// 0|1 = 1 and returns false. Different lengths return false at once. The MethodImpl flags stop
    /// the JIT from inlining or optimizing this method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static bool FixedTimeEquals(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (left.Length != right.Length)
            return false;

        var difference = 0;
        for (var i = 0; i < left.Length; i++)
            difference |= left[i] ^ right[i];

        return difference == 0;
    }

    /// <summary>
    /// Writes zero to each byte in an explicit loop. NoInlining and NoOptimization keep the JIT
    /// from dropping the stores to a buffer that is not read afterwards.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static void ZeroMemory(Span<byte> buffer)
    {
        for (var i = 0; i < buffer.Length; i++)
            buffer[i] = 0;
    }
}

public static class FrameworkPath
{
    public static char DirectorySeparatorChar => Path.DirectorySeparatorChar;
    public static char AltDirectorySeparatorChar => Path.AltDirectorySeparatorChar;
    public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
    public static string GetFullPath(string path) => Path.GetFullPath(path);
    public static string? GetDirectoryName(string? path) => Path.GetDirectoryName(path);
    [return: NotNullIfNotNull(nameof(path))]
    public static string? GetFileName(string? path) => Path.GetFileName(path);
    [return: NotNullIfNotNull(nameof(path))]
    public static string? GetExtension(string? path) => Path.GetExtension(path);
    [return: NotNullIfNotNull(nameof(path))]
    public static string? GetFileNameWithoutExtension(string? path) => Path.GetFileNameWithoutExtension(path);
    public static bool IsPathRooted(string? path) => Path.IsPathRooted(path);
    public static bool IsPathFullyQualified(string path) => Path.IsPathFullyQualified(path);
}

public static class FrameworkFile
{
    public static bool Exists(string? path) => File.Exists(path);
    public static IEnumerable<string> ReadLines(string path) => File.ReadLines(path);
    public static string ReadAllText(string path) => File.ReadAllText(path);
    public static FileAttributes GetAttributes(string path) => File.GetAttributes(path);
    public static Task WriteAllTextAsync(string path, string? contents, CancellationToken cancellationToken) =>
        File.WriteAllTextAsync(path, contents, cancellationToken);
    public static void Move(string sourceFileName, string destFileName) => File.Move(sourceFileName, destFileName);
    public static void Move(string sourceFileName, string destFileName, bool overwrite) =>
        File.Move(sourceFileName, destFileName, overwrite);
    public static void Delete(string path) => File.Delete(path);
}

public static class FrameworkDirectory
{
    public static DirectoryInfo CreateDirectory(string path) => Directory.CreateDirectory(path);
}

public static class FrameworkEnvironment
{
    /// <summary>
    /// The cast works because the nested enum's only member takes its numeric value directly from
    /// Environment.SpecialFolder.LocalApplicationData.
    /// </summary>
    public static string GetFolderPath(SpecialFolder folder) => Environment.GetFolderPath((Environment.SpecialFolder)folder);
    public static string ExpandEnvironmentVariables(string name) => Environment.ExpandEnvironmentVariables(name);

    public enum SpecialFolder
    {
        LocalApplicationData = Environment.SpecialFolder.LocalApplicationData
    }
}

public static class FrameworkConvert
{
    public static string ToHexString(byte[] inArray) => Convert.ToHexString(inArray);
    public static string ToBase64String(byte[] inArray) => Convert.ToBase64String(inArray);
    public static byte[] FromBase64String(string s) => Convert.FromBase64String(s);
    public static string? ToString(object? value) => Convert.ToString(value);
}

public static class FrameworkMath
{
    public static int Min(int val1, int val2) => Math.Min(val1, val2);
    public static int Max(int val1, int val2) => Math.Max(val1, val2);
    public static double Max(double val1, double val2) => Math.Max(val1, val2);
}

public static class FrameworkRandomAccess
{
    /// <summary>
    /// These reads take an explicit offset on an open handle. A returned count below the buffer
    /// length means fewer bytes were available from that offset.
    /// </summary>
    public static long GetLength(SafeFileHandle handle) => RandomAccess.GetLength(handle);
    public static int Read(SafeFileHandle handle, Span<byte> buffer, long fileOffset) => RandomAccess.Read(handle, buffer, fileOffset);
    public static ValueTask<int> ReadAsync(SafeFileHandle handle, Memory<byte> buffer, long fileOffset, CancellationToken cancellationToken) =>
        RandomAccess.ReadAsync(handle, buffer, fileOffset, cancellationToken);
}

public static class FrameworkStreamExtensions
{
    public static ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken) =>
        stream.WriteAsync(buffer, cancellationToken);
    public static void Write(Stream stream, ReadOnlySpan<byte> buffer) => stream.Write(buffer);
}

public static class FrameworkOperatingSystem
{
    public static bool IsWindows() => OperatingSystem.IsWindows();
}
