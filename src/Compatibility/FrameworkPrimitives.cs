using System;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ShortcutRemover.App.Compatibility;

public static class FrameworkSHA256
{
    public static SHA256 Create() =>
        SHA256.Create();

    /// <summary>
    /// Each call creates and disposes its own SHA256 instance, so calls may run concurrently
    /// without shared state.
    /// </summary>
    public static byte[] HashData(byte[] source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        using var algorithm = Create();
        return algorithm.ComputeHash(source);
    }

    /// <summary>
    /// The span is copied into a new array because the framework hash API accepts only arrays or
    /// streams.
    /// </summary>
    public static byte[] HashData(ReadOnlySpan<byte> source) =>
        HashData(source.ToArray());

    public static byte[] HashData(Stream source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        using var algorithm = Create();
        // The stream is read from its current position to the end and is not rewound or disposed.
        return algorithm.ComputeHash(source);
    }
}

public static class FrameworkHMACSHA256
{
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
    /// The copied key bytes are wiped afterwards even when hashing throws; the copied source is not
    /// wiped.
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
    /// A count of zero returns an empty array.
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

    public static void Fill(Span<byte> destination)
    {
        // The random bytes go through a temporary array, which is cleared once copied so no second
        // copy of the secret remains.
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
    /// No inlining or optimisation, so the loop is not cut short and timing does not reveal where
    /// inputs first differ.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static bool FixedTimeEquals(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        // Only the length comparison returns early; length is treated as non-secret.
        if (left.Length != right.Length)
            return false;

        var difference = 0;
        for (var i = 0; i < left.Length; i++)
            difference |= left[i] ^ right[i];

        return difference == 0;
    }

    /// <summary>
    /// Kept out of optimisation so clearing a buffer that is about to go out of use is not removed
    /// as a dead store.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static void ZeroMemory(Span<byte> buffer)
    {
        for (var i = 0; i < buffer.Length; i++)
            buffer[i] = 0;
    }
}
