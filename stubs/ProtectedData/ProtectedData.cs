namespace System.Security.Cryptography;

/// <summary>
/// Stand-in for Windows DPAPI off Windows: AES-GCM under a per-user key kept in the user's local
/// application data folder and made on first use, with the entropy as associated data. Only the
/// members the app calls are here.
/// </summary>
public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16, KeySize = 32;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The protected data is too short.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        // A changed blob, other entropy or another key fails the tag check and throws.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ProtectedData");
        var path = Path.Combine(folder, "user.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            // The key is written whole under a private name, then linked in without overwriting, so
            // a concurrent first use never reads a partial key and the first key made wins.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, RandomNumberGenerator.GetBytes(KeySize));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            try
            {
                File.Move(temporary, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(temporary);
            }
        }
        var key = File.ReadAllBytes(path);
        return key.Length == KeySize ? key : throw new CryptographicException("The protection key is damaged.");
    }
}

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}
