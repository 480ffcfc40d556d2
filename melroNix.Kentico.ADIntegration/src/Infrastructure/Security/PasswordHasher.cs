using melroNix.Kentico.ADIntegration.Application.Ports;
using System;
using System.Security.Cryptography;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Security
{
	/// <summary>
	/// A hash is base64 of 49 bytes: a format byte 0, a 16-byte salt, and a 32-byte PBKDF2 subkey
	/// using 100,000 iterations.
	/// </summary>
	public sealed class PasswordHasher : IPasswordHasher
	{
		private const int IterationCount = 100000;

		public string HashPassword(string password)
		{
			if (password == null)
			{
				throw new ArgumentNullException("password");
			}
			using (Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, 16, 100000))
			{
				byte[] salt = rfc2898DeriveBytes.Salt;
				byte[] bytes = rfc2898DeriveBytes.GetBytes(32);
				byte[] array = new byte[49];
				array[0] = 0;
				Buffer.BlockCopy(salt, 0, array, 1, 16);
				Buffer.BlockCopy(bytes, 0, array, 17, 32);
				return Convert.ToBase64String(array);
			}
		}

		public bool VerifyHashedPassword(string hashedPassword, string password)
		{
			if (string.IsNullOrEmpty(hashedPassword) || password == null)
			{
				return false;
			}
			byte[] array = Convert.FromBase64String(hashedPassword);
			// A wrong length or format byte is rejected before any derivation runs.
			if (array.Length != 49 || array[0] != 0)
			{
				return false;
			}
			byte[] array2 = new byte[16];
			byte[] array3 = new byte[32];
			Buffer.BlockCopy(array, 1, array2, 0, 16);
			Buffer.BlockCopy(array, 17, array3, 0, 32);
			byte[] array4;
			using (Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, array2, 100000))
			{
				array4 = rfc2898DeriveBytes.GetBytes(32);
			}
			return FixedTimeEquals(array3, array4);
		}

		/// <summary>
		/// Every byte is always visited, so the running time does not reveal where the first
		/// mismatch occurs.
		/// </summary>
		private static bool FixedTimeEquals(byte[] left, byte[] right)
		{
			if (left == null || right == null || left.Length != right.Length)
			{
				return false;
			}
			int num = 0;
			for (int i = 0; i < left.Length; i++)
			{
				num |= (left[i] ^ right[i]);
			}
			return num == 0;
		}
	}
}
