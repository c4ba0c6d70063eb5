// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) off Windows.
// AES-GCM under a random 256-bit key per scope, kept in a key file under the user's
// local application data folder; the entropy is bound as associated data.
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

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[userData.Length];

            using (var aes = new AesGcm(GetScopeKey(scope), TagSize))
            {
                aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
            }

            return [.. nonce, .. tag, .. cipher];
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("Dados protegidos invalidos.");
            }

            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(GetScopeKey(scope), TagSize))
            {
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            }

            return plain;
        }

        private static byte[] GetScopeKey(DataProtectionScope scope)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TokenAuthCli.DataProtection");
            Directory.CreateDirectory(directory);
            // LocalMachine keys are kept in the current user's folder here, so only that user can
            // unprotect the data, unlike Windows DPAPI, where any account on the machine can.
            var keyPath = Path.Combine(directory, $"{scope}.key");

            if (!File.Exists(keyPath))
            {
                File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
            }

            return File.ReadAllBytes(keyPath);
        }
    }
}
