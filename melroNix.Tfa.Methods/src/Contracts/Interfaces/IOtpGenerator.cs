/*
 * Makes a code of the given length and reports its expiry as text.
 */
namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface IOtpGenerator
    {
        string Generate(int otpLength, int validityMinutes, out string humanReadableExpiry);
    }
}
