// Stand-in for the Google.Authenticator package (not served): the members 001 and 002 call, under the package's
// namespace and type names. TOTP (RFC 6238: SHA-1, 6 digits, 30 s) is Otp.NET's; the QR image is QRCoder's PNG.
using System;
using System.Text;
using OtpNet;
using QRCoder;

namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        /// <summary>Codes up to this far from the current time step are accepted.</summary>
        public static readonly TimeSpan DefaultClockDriftTolerance = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The setup for an authenticator app: the otpauth URI as a QR code (PNG data URL) and the key
        /// typed in by hand. With secretIsBase32 false the secret's UTF-8 bytes are the key.
        /// </summary>
        public SetupCode GenerateSetupCode(string issuer, string accountTitleNoSpaces, string accountSecretKey, bool secretIsBase32, int qrPixelsPerModule = 3)
        {
            var key = KeyBytes(accountSecretKey, secretIsBase32);
            var manualEntryKey = Base32Encoding.ToString(key).TrimEnd('=');
            var account = (accountTitleNoSpaces ?? string.Empty).Replace(" ", string.Empty);
            var uri = new OtpUri(OtpType.Totp, manualEntryKey, account, issuer).ToString();

            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q);
            var png = new PngByteQRCode(data).GetGraphic(qrPixelsPerModule);

            return new SetupCode(manualEntryKey, "data:image/png;base64," + Convert.ToBase64String(png));
        }

        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient, bool secretIsBase32 = true)
        {
            var totp = new Totp(KeyBytes(accountSecretKey, secretIsBase32));
            var steps = (int)(DefaultClockDriftTolerance.TotalSeconds / 30);
            return totp.VerifyTotp(twoFactorCodeFromClient?.Trim() ?? string.Empty, out _, new VerificationWindow(steps, steps));
        }

        private static byte[] KeyBytes(string secret, bool secretIsBase32)
        {
            return secretIsBase32 ? Base32Encoding.ToBytes(secret) : Encoding.UTF8.GetBytes(secret);
        }
    }

    public class SetupCode
    {
        public SetupCode(string manualEntryKey, string qrCodeSetupImageUrl)
        {
            ManualEntryKey = manualEntryKey;
            QrCodeSetupImageUrl = qrCodeSetupImageUrl;
        }

        public string ManualEntryKey { get; }
        public string QrCodeSetupImageUrl { get; }
    }
}
