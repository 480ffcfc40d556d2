using melroNix.Encryption.Service;
using Xunit;

namespace EncryptionService.Tests
{
    public class EncryptionServiceTests
    {
        [Fact]
        public void EncryptsUnderGeneratedKeyAndDecryptsBackOnlyWithThatKey()
        {
            var service = melroNix.Encryption.Service.EncryptionService.Instance;
            service.SetInstallationKey("installation-key-of-this-site");
            var key = service.GenerateEncryptionKey();

            var encrypted = service.Encrypt("secret value", key);

            Assert.NotEqual("secret value", encrypted);
            Assert.Equal("secret value", service.Decrypt(encrypted, key));
            Assert.NotEqual("secret value", service.Decrypt(encrypted, service.GenerateEncryptionKey()));
        }
    }
}
