/*
 * Hashes passwords with PBKDF2 using Rfc2898DeriveBytes, 100,000 iterations, a random 16-byte salt
 * and a 32-byte subkey. The result is stored as Base64 of 49 bytes: a zero format byte, then the
 * salt, then the subkey. Verification splits this layout apart again and derives the subkey anew
 * from the salt.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using System;
using System.Security.Cryptography;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Security
{
	public sealed class PasswordHasher : IPasswordHasher
	{
		private const int IterationCount = 100000;

		public string HashPassword(string password)
		{
			if (password == null)
			{
				throw new ArgumentNullException(nameof(password));
			}
			using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, 16, IterationCount))
			{
				byte[] salt = pbkdf2.Salt;
				byte[] subkey = pbkdf2.GetBytes(32);
				byte[] hashBytes = new byte[49];
				hashBytes[0] = 0;
				Buffer.BlockCopy(salt, 0, hashBytes, 1, 16);
				Buffer.BlockCopy(subkey, 0, hashBytes, 17, 32);
				return Convert.ToBase64String(hashBytes);
			}
		}

		public bool VerifyHashedPassword(string hashedPassword, string password)
		{
			if (string.IsNullOrEmpty(hashedPassword) || password == null)
			{
				return false;
			}
			byte[] hashBytes = Convert.FromBase64String(hashedPassword);
			// Rejects any value that is not 49 bytes long or does not start with format byte 0.
			if (hashBytes.Length != 49 || hashBytes[0] != 0)
			{
				return false;
			}
			byte[] salt = new byte[16];
			byte[] expectedSubkey = new byte[32];
			Buffer.BlockCopy(hashBytes, 1, salt, 0, 16);
			Buffer.BlockCopy(hashBytes, 17, expectedSubkey, 0, 32);
			byte[] actualSubkey;
			// The iteration count must match HashPassword, or correct passwords fail to verify.
			using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, IterationCount))
			{
				actualSubkey = pbkdf2.GetBytes(32);
			}
			return FixedTimeEquals(expectedSubkey, actualSubkey);
		}

		/// <summary>
		/// ORs every byte difference together, so the loop always runs over all bytes no matter
		/// where the first mismatch is.
		/// </summary>
		private static bool FixedTimeEquals(byte[] left, byte[] right)
		{
			if (left == null || right == null || left.Length != right.Length)
			{
				return false;
			}
			int difference = 0;
			for (int i = 0; i < left.Length; i++)
			{
				difference |= (left[i] ^ right[i]);
			}
			return difference == 0;
		}
	}
}
