/*
 * Produces a random numeric code with no leading zero. The length is clamped to 4–8 digits and
 * validity to 1–60 minutes, and the expiry is reported as UTC text.
 */
using System;
using System.Security.Cryptography;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.Otp;

public sealed class OtpGenerator : IOtpGenerator
{
    public string Generate(int otpLength, int validityMinutes, out string humanReadableExpiry)
    {
        otpLength = TfaMath.Clamp(otpLength, 4, 8);
        validityMinutes = TfaMath.Clamp(validityMinutes, 1, 60);

        // For length 6, minimum is 100000 and range is 999999 − 100000 + 1 = 900000, so the code
        // falls in 100000–999999.
        var minimum = (int)Math.Pow(10, otpLength - 1);
        var range = ((int)Math.Pow(10, otpLength) - 1) - minimum + 1;
        var bytes = new byte[4];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }

        var value = BitConverter.ToUInt32(bytes, 0);
        var otp = (minimum + (int)(value % (uint)range)).ToString();

        var expirationUtc = DateTime.UtcNow.AddMinutes(validityMinutes);
        humanReadableExpiry = $"{expirationUtc:dd-MMM-yyyy hh:mm tt} UTC";

        return otp;
    }
}
