/*
 * Checks the offline methods: authenticator-app TOTP, the factory's handling of an unknown type,
 * and single-use backup codes. Method builds each method through the public builder with default
 * settings from the nested Settings provider. App builds the user's authenticator from the manual
 * setup key, so codes come from the app's side, not from the method under test. The backup-code
 * test uses its own BackupCodes store, which consumes a code on its first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Authenticator;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Infrastructure.DependencyInjection;
using melroNix.Tfa.Methods.Methods;
using OtpNet;
using Xunit;

namespace TfaMethods.Tests
{
    public class TotpMethodTests
    {
        /// <summary>
        /// The shared secret that both the app and the method work from.
        /// </summary>
        private const string Secret = "JBFHX9CSUMMI2IFV";

        private static ITwoFactorMethod Method(TfaMethodType type)
        {
            return new TfaMethodsBuilder().UseSettingsProvider(new Settings()).Build().Factory.GetMethod(type);
        }

        // The app is set up from the manual key of the setup code, as the plug-in shows it.
        private static Totp App()
        {
            // With the fourth argument false, the library takes Secret as plain text, so the
            // manual key is that text base32-encoded. The last argument only sizes the QR image.
            var setup = new TwoFactorAuthenticator().GenerateSetupCode("melroNix", "jdoe", Secret, false, 3);
            // Decoding the manual key gives the bytes the app computes codes from. The method must
            // derive the same key from the same Secret for its codes to agree.
            return new Totp(Base32Encoding.ToBytes(setup.ManualEntryKey));
        }

        [Theory]
        [InlineData(TfaMethodType.GoogleAuthenticator)]
        [InlineData(TfaMethodType.MicrosoftAuthenticator)]
        public async Task VerifiesTheAppsCurrentCodeAndRejectsAWrongOne(TfaMethodType type)
        {
            var app = App();
            // Finds a code the app would reject even 11 thirty-second steps before or after now.
            // That window accepts at most 23 codes, so at least 27 of "000000" to "000049"
            // qualify, and First always finds one.
            var wrong = Enumerable.Range(0, 50).Select(i => i.ToString("D6"))
                .First(c => !app.VerifyTotp(c, out _, new VerificationWindow(11, 11)));

            var ok = await Method(type).VerifyCodeAsync(new TfaContext { Secret = Secret, Code = app.ComputeTotp() });
            var bad = await Method(type).VerifyCodeAsync(new TfaContext { Secret = Secret, Code = wrong });

            Assert.Equal(TfaResultStatus.Success, ok.Status);
            Assert.Equal(TfaResultStatus.InvalidCode, bad.Status);
        }

        [Fact]
        public async Task BlankSecretOrCodeFails()
        {
            // An empty secret is expected to give Failed, not InvalidCode, because the input
            // itself is unusable.
            var result = await Method(TfaMethodType.GoogleAuthenticator).VerifyCodeAsync(new TfaContext { Secret = "", Code = "123456" });

            Assert.Equal(TfaResultStatus.Failed, result.Status);
        }

        [Fact]
        public void FactoryRefusesATypeWithNoMethod()
        {
            // 99 matches no method, and asking the factory for it throws instead of returning
            // null.
            Assert.Throws<ArgumentOutOfRangeException>(() => Method((TfaMethodType)99));
        }

        [Fact]
        public async Task BackupCodePassesOnceThenIsRefused()
        {
            var method = new BackupCodeMethod(new Settings(), new BackupCodes());
            var context = new TfaContext { UserId = "jdoe", Code = "12345678" };

            Assert.Equal(TfaResultStatus.Success, (await method.VerifyCodeAsync(context)).Status);
            // The same context is refused the second time because the store consumed the code.
            Assert.Equal(TfaResultStatus.InvalidCode, (await method.VerifyCodeAsync(context)).Status);
        }

        /// <summary>The caller's store of single-use backup codes, one of jdoe's.</summary>
        private sealed class BackupCodes : IBackupCodeStore
        {
            /// <summary>
            /// Keys codes as "userId:code", so a code counts only for its own user. Remove returns
            /// true only while the entry is present, which makes each code single use.
            /// </summary>
            private readonly HashSet<string> _codes = new HashSet<string> { "jdoe:12345678" };

            public Task<bool> ValidateAndConsumeAsync(string userId, string code, CancellationToken cancellationToken = default) =>
                Task.FromResult(_codes.Remove(userId + ":" + code));
        }

        private sealed class Settings : ITfaSettingsProvider
        {
            /// <summary>
            /// Returns new default settings on every call, so no test can change another's.
            /// </summary>
            public TfaSettings GetSettings() => new TfaSettings();

            public Task<TfaSettings> GetSettingsAsync(CancellationToken cancellationToken = default) => Task.FromResult(new TfaSettings());
        }
    }
}
