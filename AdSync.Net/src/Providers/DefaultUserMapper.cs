/*
 * Copies user data by reflection between an application user type and AdUser in both directions,
 * and decides whether a stored user differs from its directory copy. The constructor caches
 * TAppUser's properties once. The public methods then run MapProperty or PropertyValuesEqual over
 * a fixed list of name pairs, where the app-side AdId and IsActive pair with AdUser's Id and
 * IsEnabled. Reading from the directory always goes through UpdateFromAdUser, which also stamps
 * sync and update times, so new and existing users are handled alike. A property missing on either
 * side is skipped rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;

namespace AdSync.Net.Providers
{
    public class DefaultUserMapper<TAppUser> : IUserMapper<TAppUser> where TAppUser : class
    {
        /// <summary>
        /// Case-insensitive lookup of TAppUser's public properties, used here only for the
        /// UpdatedAt stamp; two properties whose names differ only by case would make ToDictionary
        /// throw in the constructor.
        /// </summary>
        private readonly Dictionary<string, PropertyInfo> _appUserProperties;
        /// <summary>
        /// Null when no property fits; the name test is case-sensitive, so "LastSyncTime" matches
        /// but "LastsyncTime" does not.
        /// </summary>
        private readonly PropertyInfo _lastSyncProperty;

        public DefaultUserMapper()
        {
            // Cache properties for better performance
            _appUserProperties = typeof(TAppUser).GetProperties()
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);
                
            // Find last sync property by common naming patterns
            _lastSyncProperty = _appUserProperties.Values
                .FirstOrDefault(p => p.Name.Contains("Sync") && 
                                    (p.PropertyType == typeof(DateTime?) || p.PropertyType == typeof(DateTime)));
        }

        public TAppUser MapFromAdUser(AdUser adUser)
        {
            // Needs a public parameterless constructor on TAppUser, otherwise the call throws
            // MissingMethodException.
            var appUser = Activator.CreateInstance<TAppUser>();
            // Reusing the update path gives a freshly built user its sync and UpdatedAt timestamps
            // too.
            UpdateFromAdUser(appUser, adUser);
            return appUser;
        }

        public AdUser MapToAdUser(TAppUser appUser)
        {
            // A fresh AdUser is built each time, so AdUser properties with no pair below keep
            // their defaults.
            var adUser = new AdUser();
            
            // Copy common properties
            MapProperty(appUser, adUser, "AdId", "Id");
            MapProperty(appUser, adUser, "Username", "Username");
            MapProperty(appUser, adUser, "Email", "Email");
            MapProperty(appUser, adUser, "FirstName", "FirstName");
            MapProperty(appUser, adUser, "LastName", "LastName");
            MapProperty(appUser, adUser, "DisplayName", "DisplayName");
            MapProperty(appUser, adUser, "Department", "Department");
            MapProperty(appUser, adUser, "Title", "Title");
            MapProperty(appUser, adUser, "Phone", "Phone");
            
            // Map IsActive to IsEnabled
            MapProperty(appUser, adUser, "IsActive", "IsEnabled");
            
            return adUser;
        }

        /// <summary>
        /// Mutates and returns the same instance, mapping in the reverse direction of MapToAdUser:
        /// AdUser.Id lands in AdId and IsEnabled in IsActive.
        /// </summary>
        public TAppUser UpdateFromAdUser(TAppUser existingAppUser, AdUser adUser)
        {
            // Update existing user with values from AD user
            MapProperty(adUser, existingAppUser, "Id", "AdId");
            MapProperty(adUser, existingAppUser, "Username", "Username");
            MapProperty(adUser, existingAppUser, "Email", "Email");
            MapProperty(adUser, existingAppUser, "FirstName", "FirstName");
            MapProperty(adUser, existingAppUser, "LastName", "LastName");
            MapProperty(adUser, existingAppUser, "DisplayName", "DisplayName");
            MapProperty(adUser, existingAppUser, "Department", "Department");
            MapProperty(adUser, existingAppUser, "Title", "Title");
            MapProperty(adUser, existingAppUser, "Phone", "Phone");
            MapProperty(adUser, existingAppUser, "IsEnabled", "IsActive");
            
            // Update last sync time if available
            if (_lastSyncProperty != null && _lastSyncProperty.CanWrite)
            {
                // Stamped on every call, even when no mapped value changed, so the stamp records
                // the call rather than a change.
                _lastSyncProperty.SetValue(existingAppUser, DateTime.UtcNow);
            }
            
            // Update 'UpdatedAt' if it exists
            if (_appUserProperties.TryGetValue("UpdatedAt", out var updatedAtProp) && updatedAtProp.CanWrite)
            {
                // Found through the case-insensitive dictionary, so a property spelled updatedAt
                // is set as well.
                updatedAtProp.SetValue(existingAppUser, DateTime.UtcNow);
            }
            
            return existingAppUser;
        }

        public bool HasChanges(TAppUser appUser, AdUser adUser)
        {
            // Compare key properties to determine if changes need to be applied
            return !(
                PropertyValuesEqual(appUser, adUser, "Username", "Username") &&
                PropertyValuesEqual(appUser, adUser, "Email", "Email") &&
                PropertyValuesEqual(appUser, adUser, "FirstName", "FirstName") &&
                PropertyValuesEqual(appUser, adUser, "LastName", "LastName") &&
                PropertyValuesEqual(appUser, adUser, "DisplayName", "DisplayName") &&
                PropertyValuesEqual(appUser, adUser, "Department", "Department") &&
                PropertyValuesEqual(appUser, adUser, "Title", "Title") &&
                PropertyValuesEqual(appUser, adUser, "Phone", "Phone") &&
                PropertyValuesEqual(appUser, adUser, "IsActive", "IsEnabled")
            );
        }

        /// <summary>
        /// TSource and TTarget are the compile-time types, and GetProperty matches names
        /// case-sensitively, unlike the cached dictionary. A missing, unreadable or read-only
        /// property makes the call do nothing.
        /// </summary>
        private void MapProperty<TSource, TTarget>(TSource source, TTarget target, string sourcePropertyName, string targetPropertyName)
        {
            var sourceProperty = typeof(TSource).GetProperty(sourcePropertyName);
            var targetProperty = typeof(TTarget).GetProperty(targetPropertyName);
            
            if (sourceProperty != null && targetProperty != null && sourceProperty.CanRead && targetProperty.CanWrite)
            {
                var value = sourceProperty.GetValue(source);
                
                // Type conversion if needed
                if (value != null && sourceProperty.PropertyType != targetProperty.PropertyType)
                {
                    // Any non-string value headed for a string property becomes its ToString form,
                    // so a bool true becomes "True".
                    if (targetProperty.PropertyType == typeof(string))
                    {
                        value = value.ToString();
                    }
                    else if (targetProperty.PropertyType == typeof(bool) && value is bool boolValue)
                    {
                        value = boolValue;
                    }
                    else if (targetProperty.PropertyType == typeof(DateTime?) && value is DateTime dateValue)
                    {
                        value = dateValue;
                    }
                }
                
                try
                {
                    // SetValue throws when the value does not fit the target type, such as a
                    // string into an int property; the catch drops only that property while the
                    // remaining pairs still map.
                    targetProperty.SetValue(target, value);
                }
                catch
                {
                    // Ignore mapping errors and continue with other properties
                }
            }
        }

        private bool PropertyValuesEqual<TSource, TTarget>(TSource source, TTarget target, string sourcePropertyName, string targetPropertyName)
        {
            var sourceProperty = typeof(TSource).GetProperty(sourcePropertyName);
            var targetProperty = typeof(TTarget).GetProperty(targetPropertyName);
            
            if (sourceProperty != null && targetProperty != null && sourceProperty.CanRead && targetProperty.CanRead)
            {
                // Null reads as empty, so null and "" compare equal; values of different types
                // compare by text, so bool true matches the string "true".
                var sourceValue = sourceProperty.GetValue(source)?.ToString() ?? string.Empty;
                var targetValue = targetProperty.GetValue(target)?.ToString() ?? string.Empty;
                
                return string.Equals(sourceValue, targetValue, StringComparison.OrdinalIgnoreCase);
            }
            
            return true; // If properties don't exist or can't be read, treat as equal
        }
    }
}
