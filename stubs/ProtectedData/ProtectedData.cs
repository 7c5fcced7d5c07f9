// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists on Windows
// only. Compiled into XFtp.App only off Windows (UseWinUI false). It encrypts with AES-GCM under a
// random key kept in the user's own profile, and throws CryptographicException on a blob it cannot
// open, as DPAPI does. The scope is not told apart: every blob belongs to the current user's key.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    const int NonceSize = 12;
    const int TagSize = 16;

    static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    static byte[] LoadOrCreateKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "xftp", "protected-data.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var file = new FileStream(path, options)) file.Write(key);
        return key;
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("보호된 데이터가 아니다");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }
}
