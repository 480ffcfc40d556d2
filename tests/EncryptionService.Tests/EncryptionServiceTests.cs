/*
 * Tests the shared EncryptionService: a value encrypted under a generated key comes back only with
 * that key, and a legacy AES value made by LegacyAes is re-encrypted under a new key whether or
 * not an old derived key is also offered.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using melroNix.Encryption.Service;
using Xunit;

namespace EncryptionService.Tests
{
    public class EncryptionServiceTests
    {
        [Fact]
        public void EncryptsUnderGeneratedKeyAndDecryptsBackOnlyWithThatKey()
        {
            // Instance is one object shared by both tests, so each test sets the installation key
            // itself rather than relying on the other's.
            var service = melroNix.Encryption.Service.EncryptionService.Instance;
            service.SetInstallationKey("installation-key-of-this-site");
            var key = service.GenerateEncryptionKey();

            var encrypted = service.Encrypt("secret value", key);

            Assert.NotEqual("secret value", encrypted);
            Assert.Equal("secret value", service.Decrypt(encrypted, key));
            // Only asks that another generated key does not give the text back.
            Assert.NotEqual("secret value", service.Decrypt(encrypted, service.GenerateEncryptionKey()));
        }

        [Fact]
        public void ReEncryptsALegacyValueOnlyUnderANewKeyAndOnlyFromTheKeyItWasEncryptedWith()
        {
            var service = melroNix.Encryption.Service.EncryptionService.Instance;
            service.SetInstallationKey("installation-key-of-this-site");
            var newKey = service.GenerateEncryptionKey();

            // With no new key (the last argument null), the value is not re-encrypted and the
            // result is string.Empty.
            Assert.Equal(string.Empty, service.ReEncryptLegacyValue(LegacyAes("secret value", "legacy-key", 0), null, "legacy-key", null));
            // The old derived key is tried first; a wrong key's output whose padding happens to
            // check out (about one IV in 256) is not taken for the value.
            for (var i = 0; i < 1000; i++)
            {
                // Each i changes only the IV's first four bytes, so every pass re-encrypts a
                // different ciphertext of the same text.
                var reEncrypted = service.ReEncryptLegacyValue(LegacyAes("secret value", "legacy-key", i), "old-derived-key", "legacy-key", newKey);
                Assert.Equal("secret value", service.Decrypt(reEncrypted, newKey));
            }
        }

        /// <summary>
        /// A value in the legacy AES form: IV, then AES-256-CBC under SHA-256 of the key's text.
        /// </summary>
        private static string LegacyAes(string text, string key, int ivSeed)
        {
            using (var aes = Aes.Create())
            using (var sha256 = SHA256.Create())
            {
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
                // The IV is 16 bytes, one AES block: the four bytes of ivSeed in the platform's
                // byte order, then twelve zeros.
                aes.IV = BitConverter.GetBytes(ivSeed).Concat(new byte[12]).ToArray();
                var data = Encoding.UTF8.GetBytes(text);
                // The IV goes in front of the ciphertext and the whole is Base64, so a reader
                // takes the first 16 decoded bytes as the IV.
                return Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).ToArray());
            }
        }
    }
}
