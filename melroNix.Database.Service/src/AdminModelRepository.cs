/*
 * Stores administrator settings as name/value rows in the AdminSettings table and reads them back
 * one at a time, by prefix, or as a whole AdminModel. Every method opens its own
 * DatabaseContentInitializer from the stored connection string and disposes it before returning.
 * Calls therefore share no context or tracked entities, and each write is saved on its own. The
 * prefixed variants build the key as prefix, underscore, name, then delegate to the plain get,
 * update or remove method.
 */
using System;
using System.Data.Entity;
using System.Linq;
using melroNix.Database.Service.Model;
using System.Collections.Generic;

namespace melroNix.Database.Service
{
    public class AdminModelRepository : IAdminModelRepository
    {
        /// <summary>
        /// Passed unchanged to every DatabaseContentInitializer the methods create; the class keeps
        /// no other state.
        /// </summary>
        public string connectionString;

        public AdminModelRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public string GetAdminSetting(string settingName)
        {
            using (var context = new DatabaseContentInitializer(connectionString))
            {
                var setting = context.AdminSettings.FirstOrDefault(s => s.SettingName == settingName);
                // Returns an empty string when no row has this exact name, so callers cannot tell
                // a missing setting from one stored as empty.
                return setting != null ? setting.SettingValue : "";
            }
        }

        public string GetAdminPrefixedSetting(string settingName, string prefix = "")
        {
            // With prefix "sso" and name "Key" the key is "sso_Key"; a null or empty prefix leaves
            // the name unchanged, matching how the prefixed update and remove methods build their
            // keys.
            string prefixedKey = !string.IsNullOrEmpty(prefix) ? $"{prefix}_{settingName}" : settingName;
            return GetAdminSetting(prefixedKey);
        }

        public AdminModel FetchAllAdminSettings()
        {
            using (var context = new DatabaseContentInitializer(connectionString))
            {
                // Loads every row into memory. ToDictionary throws if two rows share a
                // SettingName, so names must stay unique; UpdateAdminSetting keeps them unique by
                // updating an existing row rather than adding another.
                var settings = context.AdminSettings.ToDictionary(s => s.SettingName, s => s.SettingValue);
                bool alreadyActivatedLicense;
                // Missing names fall back to defaults: NumberOfIdps "1"; NumberOfSubsites and both
                // OTP counters "0"; MelroNixHostName a built-in default; everything else an empty
                // string. AlreadyActivatedLicense is true only when the stored text parses as the
                // boolean true, such as "True" or "true"; "yes", "1" or a missing row give false.
                return new AdminModel()
                {
                    MelroNixHostName = settings.ContainsKey("MelroNixHostName") ? settings["MelroNixHostName"] : "https://login.identity-provider.example/",
                    AdminEmail = settings.ContainsKey("AdminEmail") ? settings["AdminEmail"] : "",
                    AdminCustomerKey = settings.ContainsKey("AdminCustomerKey") ? settings["AdminCustomerKey"] : "",
                    melroNixPlanName = settings.ContainsKey("melroNixPlanName") ? settings["melroNixPlanName"] : "",
                    AdminApiKey = settings.ContainsKey("AdminApiKey") ? settings["AdminApiKey"] : "",
                    LicenseDomain = settings.ContainsKey("LicenseDomain") ? settings["LicenseDomain"] : "",
                    LicenseKey = settings.ContainsKey("LicenseKey") ? settings["LicenseKey"] : "",
                    AlreadyActivatedLicense = settings.ContainsKey("AlreadyActivatedLicense") && bool.TryParse(settings["AlreadyActivatedLicense"], out alreadyActivatedLicense) && alreadyActivatedLicense,
                    Query = settings.ContainsKey("Query") ? settings["Query"] : "",
                    CompanyName = settings.ContainsKey("CompanyName") ? settings["CompanyName"] : "",
                    FirstName = settings.ContainsKey("FirstName") ? settings["FirstName"] : "",
                    PlanType = settings.ContainsKey("PlanType") ? settings["PlanType"] : "",
                    PluginSlug = settings.ContainsKey("PluginSlug") ? settings["PluginSlug"] : "",
                    NumberOfIdps = settings.ContainsKey("NumberOfIdps") ? settings["NumberOfIdps"] : "1",
                    NumberOfSubsites = settings.ContainsKey("NumberOfSubsites") ? settings["NumberOfSubsites"] : "0",
                    PluginVersion = settings.ContainsKey("PluginVersion") ? settings["PluginVersion"] : "",
                    OtpOverSmsRemaining = settings.ContainsKey("OtpOverSmsRemaining") ? settings["OtpOverSmsRemaining"] : "0",
                    OtpOverEmailRemaining = settings.ContainsKey("OtpOverEmailRemaining") ? settings["OtpOverEmailRemaining"] : "0",
                    PluginName = settings.ContainsKey("PluginName") ? settings["PluginName"] : ""
                };
            }
        }

        public bool IsAdminRegistered()
        {
            using (var context = new DatabaseContentInitializer(connectionString))
            {
                // Registration is judged only by a non-empty AdminEmail row; no other setting
                // plays a part.
                var setting = context.AdminSettings.FirstOrDefault(s => s.SettingName == "AdminEmail");
                return setting != null && !string.IsNullOrEmpty(setting.SettingValue);
            }
        }

        /// <summary>
        /// Acts as an upsert: an existing row with this name gets the new value, otherwise a new
        /// row is added; either way a single SaveChanges writes it.
        /// </summary>
        public void UpdateAdminSetting(string settingName, string settingValue)
        {
            using (var context = new DatabaseContentInitializer(connectionString))
            {
                var setting = context.AdminSettings.FirstOrDefault(s => s.SettingName == settingName);
                if (setting != null)
                {
                    setting.SettingValue = settingValue;
                }
                else
                {
                    // Id stays 0 here; the database assigns it on insert because moAdminSettings
                    // marks it as an identity column.
                    setting = new moAdminSettings
                    {
                        SettingName = settingName,
                        SettingValue = settingValue
                    };
                    context.AdminSettings.Add(setting);
                }
                context.SaveChanges();
            }
        }

        public void UpdateAdminPrefixedSetting(string settingName, string settingValue, string prefix = "")
        {
            string prefixedKey = !string.IsNullOrEmpty(prefix) ? $"{prefix}_{settingName}" : settingName;
            UpdateAdminSetting(prefixedKey, settingValue);
        }
        public void RemoveAdminSetting(string settingName)
        {
            // A null or empty name returns before any context is opened.
            if (string.IsNullOrEmpty(settingName)) return;

            using (var context = new DatabaseContentInitializer(connectionString))
            {
                var setting = context.AdminSettings.FirstOrDefault(s => s.SettingName == settingName);
                // A name with no matching row is a silent no-op rather than an error.
                if (setting == null) return;

                context.AdminSettings.Remove(setting);
                context.SaveChanges();
            }
        }
        public void RemoveAdminPrefixedSetting(string settingName, string prefix = "")
        {
            string prefixedKey = !string.IsNullOrEmpty(prefix) ? $"{prefix}_{settingName}" : settingName;
            RemoveAdminSetting(prefixedKey);
        }
        public void ClearAdminSettings()
        {
            using (var context = new DatabaseContentInitializer(connectionString))
            {
                // RemoveRange enumerates the DbSet, loading every row, and marks each for
                // deletion; nothing is deleted until SaveChanges runs.
                context.AdminSettings.RemoveRange(context.AdminSettings);
                context.SaveChanges();
            }
        }

        public IEnumerable<KeyValuePair<string, string>> GetAllPrefixedSettings(string prefix)
        {
            // Written as an iterator, so nothing runs, not even this check, until the result is
            // enumerated; the context then stays open until enumeration finishes or the enumerator
            // is disposed.
            if (string.IsNullOrEmpty(prefix)) yield break;

            string prefixWithUnderscore = prefix + "_";

            using (var context = new DatabaseContentInitializer(connectionString))
            {
                // Only name and value are projected, and the list is materialized before the first
                // yield, so the query has finished reading before callers see any result.
                var rows = context.AdminSettings
                                  .Where(s => s.SettingName != null &&
                                              s.SettingName.StartsWith(prefixWithUnderscore))
                                  .Select(s => new { s.SettingName, s.SettingValue })
                                  .ToList();

                // With prefix "sso", the row "sso_Key" = "abc" becomes ("Key", "abc"); the removed
                // length includes the underscore, and a null value becomes an empty string.
                var mapped = rows.Select(s => new KeyValuePair<string, string>(
                    s.SettingName.Substring(prefixWithUnderscore.Length),
                    s.SettingValue ?? string.Empty
                )).ToList();

                foreach (var kv in mapped) yield return kv;
            }
        }
    }
}
