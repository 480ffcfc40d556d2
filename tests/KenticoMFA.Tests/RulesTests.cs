/*
 * Pins rules that need no site: the licence phases CronUtils derives from an expiry and a day,
 * password hashing, and TfaRateLimiter's attempt limit per key.
 */
using System;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Tfa;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using Xunit;

namespace KenticoMFA.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Each row is a day relative to the expiry date. From 15 days before up to the expiry day
        /// the phase is ExpiringSoon, from 1 to 15 days after it is GracePeriod, and from 16 days
        /// after it is Expired. Earlier than 15 days before there is no phase. A trial counts as
        /// expired from the first day after.
        /// </summary>
        [Theory]
        [InlineData(-16, LicenseNotificationPhase.None, false)]
        [InlineData(-15, LicenseNotificationPhase.ExpiringSoon, false)]
        [InlineData(0, LicenseNotificationPhase.ExpiringSoon, false)]
        [InlineData(1, LicenseNotificationPhase.GracePeriod, true)]
        [InlineData(15, LicenseNotificationPhase.GracePeriod, true)]
        [InlineData(16, LicenseNotificationPhase.Expired, true)]
        public void LicencePhasesFollowTheExpiryDay(int daysAfterExpiry, LicenseNotificationPhase phase, bool trialExpired)
        {
            var expiry = new DateTime(2030, 3, 31, 17, 45, 0);
            // Today is midnight of a day counted from the expiry's date, while the expiry keeps
            // its 17:45 time.
            var today = expiry.Date.AddDays(daysAfterExpiry);

            Assert.Equal(phase, CronUtils.GetMostSeverePaidLicensePhase(expiry, today));
            Assert.Equal(phase == LicenseNotificationPhase.Expired, CronUtils.IsLicenseExpired(expiry, today));
            Assert.Equal(phase == LicenseNotificationPhase.GracePeriod, CronUtils.IsLicenseGracePeriod(expiry, today));
            Assert.Equal(phase == LicenseNotificationPhase.ExpiringSoon, CronUtils.IsLicenseExpiringSoon(expiry, today));
            // Notification flags are reset only in the None phase.
            Assert.Equal(phase == LicenseNotificationPhase.None, CronUtils.ShouldResetLicenseNotificationFlags(expiry, today));
            Assert.Equal(trialExpired, CronUtils.IsTrialLicenseExpired(expiry, today));
        }

        [Fact]
        public void PasswordHashVerifiesOnlyTheRightPassword()
        {
            var hasher = new PasswordHasher();
            var hash = hasher.HashPassword("correct horse");

            Assert.True(hasher.VerifyHashedPassword(hash, "correct horse"));
            // Changing the case of one letter, or passing an empty password, fails verification.
            Assert.False(hasher.VerifyHashedPassword(hash, "correct horsE"));
            Assert.False(hasher.VerifyHashedPassword(hash, ""));
        }

        [Fact]
        public void RateLimiterRefusesTheAttemptPastTheLimitUntilReset()
        {
            var limiter = new TfaRateLimiter();
            // With a limit of 5 and a window argument of 60, five attempts succeed and the sixth
            // is refused, while another key keeps its own count.
            for (var i = 0; i < 5; i++)
            {
                Assert.True(limiter.TryAcquire("MO_OTPoverEmail_jdoe", 5, 60));
            }

            Assert.False(limiter.TryAcquire("MO_OTPoverEmail_jdoe", 5, 60));
            Assert.True(limiter.TryAcquire("MO_OTPoverSMS_jdoe", 5, 60));

            // Reset clears that key's count, so its next attempt is allowed again.
            limiter.Reset("MO_OTPoverEmail_jdoe");
            Assert.True(limiter.TryAcquire("MO_OTPoverEmail_jdoe", 5, 60));
        }
    }
}
