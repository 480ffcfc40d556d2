/*
 * Builds, encrypts and reads back license values made of parts joined by '#'. The trial layout is
 * an expiry followed by "true" (activated) or "false" (pending). The paid layout is key, domain,
 * license expiry and support expiry. Every reader decrypts through TryDecrypt, splits the text
 * into parts and picks a part by position. A failed decryption or empty input gives no parts, so
 * readers return false or an empty string.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;
using System;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Security
{
	public static class LicenseKeyHelper
	{
		public const char PartSeparator = '#';

		public static string BuildTrialPlain(string expiryDate)
		{
			return expiryDate + "#" + "true";
		}

		public static string BuildTrialPlainPending(string expiryDate)
		{
			return expiryDate + "#" + "false";
		}

		public static string EncryptTrialPending(IConfigCryptoService crypto, string expiryDate)
		{
			return crypto.Encrypt(BuildTrialPlainPending(expiryDate));
		}

		/// <summary>
		/// Null expiries become empty strings so later positions do not shift. For example, ("K",
		/// "d", null, "x") gives "K#d##x".
		/// </summary>
		public static string BuildPaidPlain(string licenseKey, string domain, string licenseExpiry, string supportExpiry)
		{
			return string.Join(PartSeparator.ToString(), new string[4]
			{
				licenseKey,
				domain,
				licenseExpiry ?? string.Empty,
				supportExpiry ?? string.Empty
			});
		}

		public static string EncryptTrial(IConfigCryptoService crypto, string expiryDate)
		{
			return crypto.Encrypt(BuildTrialPlain(expiryDate));
		}

		public static string EncryptPaid(IConfigCryptoService crypto, string licenseKey, string domain, string licenseExpiry, string supportExpiry)
		{
			return crypto.Encrypt(BuildPaidPlain(licenseKey, domain, licenseExpiry, supportExpiry));
		}

		/// <summary>
		/// Any exception thrown by Decrypt is swallowed and reported as an empty string.
		/// </summary>
		public static string TryDecrypt(IConfigCryptoService crypto, string storedValue)
		{
			if (string.IsNullOrEmpty(storedValue))
			{
				return string.Empty;
			}
			try
			{
				return crypto.Decrypt(storedValue, "");
			}
			catch
			{
				return string.Empty;
			}
		}

		public static string[] GetParts(IConfigCryptoService crypto, string storedValue)
		{
			string text = TryDecrypt(crypto, storedValue);
			if (string.IsNullOrEmpty(text))
			{
				return Array.Empty<string>();
			}
			return text.Split(PartSeparator);
		}

		public static bool IsTrialActivated(IConfigCryptoService crypto, string storedValue)
		{
			string[] parts = GetParts(crypto, storedValue);
			bool flag = default(bool);
			// True only when the second part parses as the boolean true. bool.TryParse ignores
			// case, so "True" also counts.
			return parts.Length > 1 && bool.TryParse(parts[1], out flag) && flag;
		}

		public static bool IsPaidActivated(IConfigCryptoService crypto, string storedValue)
		{
			string[] parts = GetParts(crypto, storedValue);
			// Needs at least four parts and a non-blank domain. The expiry parts are not checked.
			// The stored domain and the current base URL are both normalized and then compared
			// ordinally.
			if (parts.Length < 4 || string.IsNullOrWhiteSpace(parts[1]))
			{
				return false;
			}
			return string.Equals(PluginUtils.NormalizeDomain(parts[1]), PluginUtils.NormalizeDomain(PluginUtils.GetBaseUrl()), StringComparison.Ordinal);
		}

		public static bool IsActivated(IConfigCryptoService crypto, IPluginProfile profile, string storedValue)
		{
			if (string.IsNullOrEmpty(storedValue))
			{
				return false;
			}
			// The Trial edition reads the trial layout. Every other edition reads the paid layout.
			if (profile.Edition == Domain.PluginEdition.Trial)
			{
				return IsTrialActivated(crypto, storedValue);
			}
			return IsPaidActivated(crypto, storedValue);
		}

		public static string GetLicenseCode(IConfigCryptoService crypto, string storedValue)
		{
			string[] parts = GetParts(crypto, storedValue);
			// Part 0 is the license key in the paid layout, and GetTrialLicenseExpiry reads the
			// same position as the trial expiry.
			return (parts.Length != 0) ? parts[0] : string.Empty;
		}

		public static string GetDomain(IConfigCryptoService crypto, string storedValue)
		{
			string[] parts = GetParts(crypto, storedValue);
			return (parts.Length > 1) ? parts[1] : string.Empty;
		}

		public static string GetPaidLicenseExpiry(IConfigCryptoService crypto, string storedValue)
		{
			string[] parts = GetParts(crypto, storedValue);
			return (parts.Length > 2) ? parts[2] : string.Empty;
		}

		public static string GetPaidSupportExpiry(IConfigCryptoService crypto, string storedValue)
		{
			string[] parts = GetParts(crypto, storedValue);
			return (parts.Length > 3) ? parts[3] : string.Empty;
		}

		public static string GetTrialLicenseExpiry(IConfigCryptoService crypto, string storedValue)
		{
			string[] parts = GetParts(crypto, storedValue);
			return (parts.Length != 0) ? parts[0] : string.Empty;
		}

		/// <summary>
		/// True only when the second part is exactly "false", which is the value
		/// BuildTrialPlainPending produces. This comparison is case-sensitive, unlike the one in
		/// IsTrialActivated.
		/// </summary>
		public static bool VerifyFirstTimeInstall(IConfigCryptoService crypto, string storedValue)
		{
			string[] parts = GetParts(crypto, storedValue);
			return parts.Length > 1 && parts[1] == "false";
		}
	}
}
