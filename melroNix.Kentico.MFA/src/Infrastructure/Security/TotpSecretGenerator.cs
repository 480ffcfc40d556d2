/*
 * Draws bytes from the cryptographic random generator and turns them into base32 text. Each byte's
 * 8 bits go into a bit buffer, and one alphabet character is written for every 5 bits collected.
 */
using System.Security.Cryptography;
using System.Text;

namespace melroNix.Kentico.MFA.Infrastructure.Security
{
    /// <summary>
    /// Random shared secrets for authenticator apps.
    /// </summary>
    public static class TotpSecretGenerator
    {
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// 20 random bytes (160 bits) in unpadded RFC 4648 base32: 32 characters.
        /// </summary>
        public static string GenerateBase32Secret()
        {
            var bytes = new byte[20];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (var b in bytes)
            {
                // Only the low `bits` positions of the buffer matter. Older bits are cut off by
                // the & 31 mask or overflow out of the int harmlessly. Example: first byte 179
                // (10110011) gives index (179 >> 3) & 31 = 22, so 'W' is written and 3 bits (011)
                // remain.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }

            // Because 160 bits divide evenly into 5, this branch is not taken for 20 bytes. For
            // other lengths it pads the final partial group with zero bits on the right.
            if (bits > 0)
            {
                sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
            }

            return sb.ToString();
        }
    }
}
