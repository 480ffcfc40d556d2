/*
 * Turns offline license JSON into OfflineLicenseFileData. It returns null when the input is blank
 * or unparsable, has no "domains" array, or has no domain entry with a name. Key lookups ignore
 * case, and each admin field accepts several alternative key names, the first non-blank one
 * winning.
 */
using melroNix.Kentico.ADIntegration.Application.Dto;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Security
{
	public static class OfflineLicenseFileParser
	{
		private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

		public static OfflineLicenseFileData Parse(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return null;
			}
			Dictionary<string, object> dictionary;
			try
			{
				dictionary = Serializer.Deserialize<Dictionary<string, object>>(json);
			}
			catch
			{
				return null;
			}
			if (dictionary == null)
			{
				return null;
			}
			object value;
			// JavaScriptSerializer turns JSON arrays into ArrayList, so a "domains" value that is
			// not an array rejects the whole file.
			if (!TryGetValue(dictionary, "domains", out value) || !(value is ArrayList arrayList))
			{
				return null;
			}
			OfflineLicenseFileData offlineLicenseFileData = new OfflineLicenseFileData
			{
				AdminEmail = ReadFirstString(dictionary, "adminEmail", "email", "userid"),
				AdminCustomerKey = ReadFirstString(dictionary, "id", "customerId", "adminCustomerKey", "admin_customer_key"),
				AdminApiKey = ReadFirstString(dictionary, "apiKey", "adminApiKey", "admin_api_key"),
				CustomerToken = ReadFirstString(dictionary, "token", "customerToken", "customer_token")
			};
			foreach (object item in arrayList)
			{
				// Entries that are not JSON objects are skipped. An entry with a blank domainName
				// is dropped, while its other fields may be empty.
				if (!(item is Dictionary<string, object> dictionary2))
				{
					continue;
				}
				OfflineLicenseDomainEntry offlineLicenseDomainEntry = new OfflineLicenseDomainEntry
				{
					DomainName = ReadString(dictionary2, "domainName"),
					LicenseKey = ReadString(dictionary2, "licenseKey"),
					LicenseExpiry = ReadString(dictionary2, "licenseExpiry"),
					SupportExpiry = ReadString(dictionary2, "supportExpiry")
				};
				if (!string.IsNullOrWhiteSpace(offlineLicenseDomainEntry.DomainName))
				{
					offlineLicenseFileData.Domains.Add(offlineLicenseDomainEntry);
				}
			}
			return (offlineLicenseFileData.Domains.Count > 0) ? offlineLicenseFileData : null;
		}

		/// <summary>
		/// Scans the keys in order with an ordinal, case-insensitive match. If two keys differ only
		/// in case, the first one enumerated wins.
		/// </summary>
		private static bool TryGetValue(Dictionary<string, object> dictionary, string key, out object value)
		{
			foreach (KeyValuePair<string, object> item in dictionary)
			{
				if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
				{
					value = item.Value;
					return true;
				}
			}
			value = null;
			return false;
		}

		private static string ReadString(Dictionary<string, object> dictionary, string key)
		{
			string result;
			if (TryGetValue(dictionary, key, out object value))
			{
				// Non-string values go through ToString, so the number 5 becomes "5". A null value
				// becomes an empty string.
				result = ((value?.ToString()) ?? string.Empty);
			}
			else
			{
				result = string.Empty;
			}
			return result;
		}

		private static string ReadFirstString(Dictionary<string, object> dictionary, params string[] keys)
		{
			foreach (string key in keys)
			{
				string text = ReadString(dictionary, key);
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text;
				}
			}
			return string.Empty;
		}
	}
}
