/*
 * Encrypts and decrypts strings with AES-256 in CBC mode, producing Base64 text whose first 16
 * bytes are a random IV. Encrypt and Decrypt first combine the caller's key with the installation
 * key set through SetInstallationKey and hash the result to a Base64 string. GetKeyBytes then
 * hashes that string again to get the 32 AES key bytes. ReEncryptLegacyValue tries several older
 * decryption schemes in a fixed order and re-encrypts the first readable result under the new key.
 * Most failures come back as an empty string rather than an exception, so callers cannot tell
 * empty plaintext from a failed decryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace melroNix.Encryption.Service
{
    public interface IEncryption
    {
        void SetInstallationKey(string installationKey);
        string GenerateEncryptionKey();
        string Encrypt(string data, string encryptionKey);
        string Decrypt(string encryptedData, string encryptionKey);
        string DecryptWithStaticAesKey(string encryptedData, string encryptionKey);
        string ReEncryptLegacyValue(string encryptedData, string legacyDerivedEncryptionKey, string legacyEncryptionKey, string newEncryptionKey);
        string DecryptTripleDES(string encryptedData, string legacyEncryptionKey);
    }

    public sealed class EncryptionService : IEncryption
    {
        /// <summary>
        /// Lazy creates one shared instance on first access to Instance, and every caller of
        /// Instance shares its installation key; the implicit public constructor still allows
        /// separate instances with their own keys.
        /// </summary>
        private static readonly Lazy<EncryptionService> DefaultInstance = new Lazy<EncryptionService>(() => new EncryptionService());
        private string _installationKey;
        /// <summary>
        /// Throws on invalid byte sequences, so the decrypt paths treat undecodable output as a
        /// failure instead of returning replacement characters.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static EncryptionService Instance => DefaultInstance.Value;

        /// <summary>
        /// Must run before Encrypt or Decrypt, or GetDerivedKey returns null and both return an
        /// empty string. Calling it again replaces the key, and values encrypted under the old one
        /// then no longer decrypt through Decrypt.
        /// </summary>
        public void SetInstallationKey(string installationKey)
        {
            if (string.IsNullOrWhiteSpace(installationKey))
                throw new ArgumentException("Installation key is required.", nameof(installationKey));

            _installationKey = installationKey;
        }

        /// <summary>
        /// The 44-character Base64 result is used as a passphrase: Encrypt hashes it rather than
        /// decoding it into raw key bytes.
        /// </summary>
        public string GenerateEncryptionKey()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var keyBytes = new byte[32]; // AES-256
                rng.GetBytes(keyBytes);
                return Convert.ToBase64String(keyBytes);
            }
        }

        public string Encrypt(string data, string encryptionKey)
        {
            // Null or empty plaintext yields an empty string, and Decrypt maps an empty string
            // back to empty, so the round trip still holds.
            if (string.IsNullOrEmpty(data)) return string.Empty;

            var derivedKey = GetDerivedKey(encryptionKey);
            if (string.IsNullOrEmpty(derivedKey)) return string.Empty;

            // The derived key is itself a Base64 hash string, which EncryptWithKey hashes once
            // more to get the AES key bytes.
            return EncryptWithKey(data, derivedKey);
        }

        public string Decrypt(string encryptedData, string encryptionKey)
        {
            if (string.IsNullOrEmpty(encryptedData)) return string.Empty;

            var derivedKey = GetDerivedKey(encryptionKey);
            if (string.IsNullOrEmpty(derivedKey)) return string.Empty;

            // Invalid Base64 throws a FormatException to the caller here, while a wrong key only
            // yields an empty string from DecryptAES.
            var bytes = Convert.FromBase64String(encryptedData);
            return DecryptAES(bytes, derivedKey);
        }

        /// <summary>
        /// Skips installation-key derivation, so only the given key is hashed by GetKeyBytes; any
        /// failure, including bad Base64, returns empty.
        /// </summary>
        public string DecryptWithStaticAesKey(string encryptedData, string encryptionKey)
        {
            if (string.IsNullOrEmpty(encryptedData) || string.IsNullOrEmpty(encryptionKey))
                return string.Empty;

            try
            {
                var bytes = Convert.FromBase64String(encryptedData);
                return DecryptAES(bytes, encryptionKey);
            }
            catch
            {
                return string.Empty;
            }
        }

        public string ReEncryptLegacyValue(string encryptedData, string legacyDerivedEncryptionKey,
            string legacyEncryptionKey, string newEncryptionKey)
        {
            // An empty result means the input was empty or every decryption attempt failed.
            var plainText = TryDecryptLegacyValue(encryptedData, legacyDerivedEncryptionKey, legacyEncryptionKey);
            if (string.IsNullOrEmpty(plainText)) return string.Empty;
            if (string.IsNullOrEmpty(newEncryptionKey)) return string.Empty;

            // Goes through Encrypt, so the installation key must already be set, or the result is
            // empty.
            return Encrypt(plainText, newEncryptionKey);
        }

        private string TryDecryptLegacyValue(string encryptedData, string legacyDerivedEncryptionKey, string legacyEncryptionKey)
        {
            if (string.IsNullOrEmpty(encryptedData)) return string.Empty;

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(encryptedData);
            }
            catch
            {
                return string.Empty;
            }

            // Attempts run in order: AES with the derived key, then TripleDES, then AES with the
            // raw legacy key, and the first non-empty result wins.
            if (!string.IsNullOrEmpty(legacyDerivedEncryptionKey))
            {
                var legacyDerivedDecrypted = DecryptAES(bytes, legacyDerivedEncryptionKey);
                if (!string.IsNullOrEmpty(legacyDerivedDecrypted)) return legacyDerivedDecrypted;
            }

            if (!string.IsNullOrEmpty(legacyEncryptionKey))
            {
                // Takes the original Base64 string because DecryptTripleDES decodes its input
                // itself.
                var tripleDesDecrypted = DecryptTripleDES(encryptedData, legacyEncryptionKey);
                if (!string.IsNullOrEmpty(tripleDesDecrypted)) return tripleDesDecrypted;

                var legacyAesDecrypted = DecryptAES(bytes, legacyEncryptionKey);
                if (!string.IsNullOrEmpty(legacyAesDecrypted)) return legacyAesDecrypted;
            }

            return string.Empty;
        }

        private string EncryptWithKey(string data, string encryptionKey)
        {
            var keyBytes = GetKeyBytes(encryptionKey);
            var dataBytes = Encoding.UTF8.GetBytes(data);
            // A fresh 16-byte IV, one AES block, on each call makes the same plaintext encrypt
            // differently every time.
            var iv = new byte[16];

            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }

            byte[] encryptedBytes;
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = keyBytes;
                aes.IV = iv;

                using (var encryptor = aes.CreateEncryptor())
                {
                    encryptedBytes = encryptor.TransformFinalBlock(dataBytes, 0, dataBytes.Length);
                }
            }

            // The layout is IV followed by ciphertext, which DecryptAES splits apart again. For
            // example, 5 plaintext bytes pad to one 16-byte block, giving 32 bytes in total and 44
            // Base64 characters.
            var combined = new byte[iv.Length + encryptedBytes.Length];
            Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
            Buffer.BlockCopy(encryptedBytes, 0, combined, iv.Length, encryptedBytes.Length);

            return Convert.ToBase64String(combined);
        }

        private static string DecryptAES(byte[] encryptedBytes, string encryptionKey)
        {
            // Requires at least 32 bytes, the 16-byte IV plus one cipher block, because PKCS7
            // always adds padding and EncryptWithKey therefore never emits less.
            if (string.IsNullOrEmpty(encryptionKey) || encryptedBytes == null || encryptedBytes.Length < 32)
                return string.Empty;

            try
            {
                var keyBytes = GetKeyBytes(encryptionKey);
                var iv = new byte[16];
                Buffer.BlockCopy(encryptedBytes, 0, iv, 0, 16);

                var cipherBytes = new byte[encryptedBytes.Length - 16];
                Buffer.BlockCopy(encryptedBytes, 16, cipherBytes, 0, cipherBytes.Length);

                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = keyBytes;
                    aes.IV = iv;

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        // With a wrong key, bad padding usually throws a CryptographicException,
                        // which the catch below turns into an empty string.
                        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                        // Strict decoding: a wrong key whose output happens to end in valid padding
                        // yields bytes that are not UTF-8, and fails here.
                        return StrictUtf8.GetString(plainBytes);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        public string DecryptTripleDES(string encryptedData, string legacyEncryptionKey)
        {
            try
            {
                // The key is trimmed, cut to 24 characters and used as UTF-8 bytes directly.
                // TripleDES accepts only 16 or 24 bytes, so a 20-character ASCII key gives 20
                // bytes, setting Key throws, and the result is empty.
                var keyString = (legacyEncryptionKey ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(keyString)) return string.Empty;

                keyString = keyString.Substring(0, Math.Min(24, keyString.Length));
                var dataBytes = Convert.FromBase64String(encryptedData);

                using (var tdes = new TripleDESCryptoServiceProvider())
                {
                    tdes.Key = Encoding.UTF8.GetBytes(keyString);
                    // In ECB mode no IV is read, so the whole decoded payload is ciphertext.
                    tdes.Mode = CipherMode.ECB;
                    tdes.Padding = PaddingMode.PKCS7;

                    using (var decryptor = tdes.CreateDecryptor())
                    {
                        var decryptedBytes = decryptor.TransformFinalBlock(dataBytes, 0, dataBytes.Length);
                        return StrictUtf8.GetString(decryptedBytes);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns Base64(SHA-256(UTF-8 of encryptionKey followed by the installation key)), or
        /// null when either part is missing, which Encrypt and Decrypt treat as failure.
        /// </summary>
        private string GetDerivedKey(string encryptionKey)
        {
            if (string.IsNullOrEmpty(encryptionKey) || string.IsNullOrEmpty(_installationKey))
                return null;

            return ComputeSha256Base64(encryptionKey + _installationKey);
        }

        private static string ComputeSha256Base64(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                return Convert.ToBase64String(hashBytes);
            }
        }

        /// <summary>
        /// SHA-256 always gives 32 bytes, matching the 256-bit key size, so a key string of any
        /// length works.
        /// </summary>
        private static byte[] GetKeyBytes(string encryptionKey)
        {
            using (var sha256 = SHA256.Create())
            {
                var keyBytes = Encoding.UTF8.GetBytes(encryptionKey);
                return sha256.ComputeHash(keyBytes);
            }
        }
    }
}
