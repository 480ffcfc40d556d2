/*
 * Contract for reading, writing and deleting administrator settings by name, by optional prefix,
 * or as a full AdminModel; AdminModelRepository implements it over a database table.
 */
using melroNix.Database.Service.Model;
using System.Collections.Generic;

namespace melroNix.Database.Service
{
    public interface IAdminModelRepository
    {
        string GetAdminSetting(string settingName);
        AdminModel FetchAllAdminSettings();
        bool IsAdminRegistered();
        void UpdateAdminSetting(string settingName, string settingValue);
        string GetAdminPrefixedSetting(string settingName, string prefix = "");
        void UpdateAdminPrefixedSetting(string settingName, string settingValue, string prefix = "");
        void RemoveAdminSetting(string settingName);
        void RemoveAdminPrefixedSetting(string settingName, string prefix = "");
        void ClearAdminSettings();
        /// <summary>
        /// Returns the settings whose names start with the prefix plus an underscore, with that
        /// part removed from each key.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> GetAllPrefixedSettings(string prefix);
    }
}
