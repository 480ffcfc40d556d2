using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Authenticator;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Infrastructure.DependencyInjection;
using OtpNet;
using Xunit;

namespace TfaMethods.Tests
{
    public class TotpMethodTests
    {
        private const string Secret = "JBSWY3DPEHPK3PXP";

        private static ITwoFactorMethod Method(TfaMethodType type)
        {
            return new TfaMethodsBuilder().UseSettingsProvider(new Settings()).Build().Factory.GetMethod(type);
        }

        // The app is set up from the manual key of the setup code, as the plug-in shows it.
        private static Totp App()
        {
            var setup = new TwoFactorAuthenticator().GenerateSetupCode("melroNix", "jdoe", Secret, false, 3);
            Assert.StartsWith("data:image/png;base64,", setup.QrCodeSetupImageUrl);
            return new Totp(Base32Encoding.ToBytes(setup.ManualEntryKey));
        }

        [Theory]
        [InlineData(TfaMethodType.GoogleAuthenticator)]
        [InlineData(TfaMethodType.MicrosoftAuthenticator)]
        public async Task VerifiesTheAppsCurrentCodeAndRejectsAWrongOne(TfaMethodType type)
        {
            var app = App();
            var wrong = Enumerable.Range(0, 50).Select(i => i.ToString("D6"))
                .First(c => !app.VerifyTotp(c, out _, new VerificationWindow(11, 11)));

            var ok = await Method(type).VerifyCodeAsync(new TfaContext { Secret = Secret, Code = app.ComputeTotp() });
            var bad = await Method(type).VerifyCodeAsync(new TfaContext { Secret = Secret, Code = wrong });

            Assert.Equal(TfaResultStatus.Success, ok.Status);
            Assert.Equal(TfaResultStatus.InvalidCode, bad.Status);
        }

        [Theory]
        [InlineData("", "123456")]
        [InlineData(Secret, " ")]
        public async Task BlankSecretOrCodeFails(string secret, string code)
        {
            var result = await Method(TfaMethodType.GoogleAuthenticator).VerifyCodeAsync(new TfaContext { Secret = secret, Code = code });

            Assert.Equal(TfaResultStatus.Failed, result.Status);
        }

        [Fact]
        public void FactoryRefusesATypeWithNoMethod()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Method((TfaMethodType)99));
        }

        private sealed class Settings : ITfaSettingsProvider
        {
            public TfaSettings GetSettings() => new TfaSettings();

            public Task<TfaSettings> GetSettingsAsync(CancellationToken cancellationToken = default) => Task.FromResult(new TfaSettings());
        }
    }
}
