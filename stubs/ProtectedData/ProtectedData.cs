// Stand-in for the Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. It encrypts with AES-GCM under a key kept in a file:
// one per user for CurrentUser, one per machine for LocalMachine (its folder from the
// PROTECTEDDATA_MACHINE_KEY_DIR environment variable, /var/lib/protecteddata by default). The
// entropy is mixed into the key, so data protected under one scope or entropy fails to unprotect
// under another with CryptographicException.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] output = new byte[NonceSize + TagSize + userData.Length];
            using (var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize))
            {
                aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
            }
            nonce.CopyTo(output, 0);
            return output;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is invalid.");
            }
            byte[] output = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize))
            {
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), output);
            }
            return output;
        }

        private static byte[] DeriveKey(byte[] entropy, DataProtectionScope scope)
        {
            return HMACSHA256.HashData(ReadOrCreateKey(KeyFile(scope)), entropy ?? Array.Empty<byte>());
        }

        private static string KeyFile(DataProtectionScope scope)
        {
            string folder = scope == DataProtectionScope.LocalMachine
                ? Environment.GetEnvironmentVariable("PROTECTEDDATA_MACHINE_KEY_DIR") ?? "/var/lib/protecteddata"
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ".protecteddata");
            return Path.Combine(folder, scope == DataProtectionScope.LocalMachine ? "machine.key" : "user.key");
        }

        private static byte[] ReadOrCreateKey(string path)
        {
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] key = RandomNumberGenerator.GetBytes(32);
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
            {
                if (!OperatingSystem.IsWindows())
                {
                    // The key file is readable by its owner only, so LocalMachine data here
                    // unprotects only for that user, unlike Windows DPAPI, which lets any process
                    // on the machine unprotect it.
                    File.SetUnixFileMode(file.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                file.Write(key);
            }
            return key;
        }
    }
}
