/*
 * Stores each setting as an admin setting, scoped by the plugin prefix, in the database named by
 * the bootstrap store. Every call first checks that the bootstrap store reports the database
 * initialised and a connection string name set. Until then, reads return empty, writes are dropped
 * and Contains is false.
 */
using System;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Infrastructure.Configuration;
using melroNix.Database.Service;
using melroNix.Database.Service.Model;

namespace melroNix.Kentico.MFA.Infrastructure.Storage
{
    /// <summary>
    /// Database-backed settings stored as prefixed admin settings.
    /// </summary>
    public sealed class DatabaseSettingsRepository : ISettingsRepository
    {
        private readonly IBootstrapConfigStore _bootstrap;

        public DatabaseSettingsRepository(IBootstrapConfigStore bootstrap)
        {
            _bootstrap = bootstrap;
        }

        public string Get(string key)
        {
            if (!IsDatabaseReady())
            {
                return string.Empty;
            }

            return GetRepository().GetAdminPrefixedSetting(key, PluginConstants.PluginPrefix);
        }

        public void Set(string key, string value)
        {
            if (!IsDatabaseReady())
            {
                return;
            }

            GetRepository().UpdateAdminPrefixedSetting(key, value ?? string.Empty, PluginConstants.PluginPrefix);
        }

        public bool Contains(string key)
        {
            if (!IsDatabaseReady())
            {
                return false;
            }

            // An empty stored value counts as absent, unlike in the file repository.
            return !string.IsNullOrEmpty(Get(key));
        }

        private bool IsDatabaseReady()
        {
            return _bootstrap.Get("IsDbInitialized") == "true"
                && !string.IsNullOrWhiteSpace(_bootstrap.Get("ConnectionStringName"));
        }

        /// <summary>
        /// Resolves the connection string and builds a new repository on every call, so a changed
        /// bootstrap entry takes effect on the next read or write. The exceptions thrown here pass
        /// through Get and Set to the caller.
        /// </summary>
        private AdminModelRepository GetRepository()
        {
            var name = _bootstrap.Get("ConnectionStringName");
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("Database connection string name is not configured. Complete the database setup step first.");
            }

            var connectionString = ConnectionStringService.ResolveConnectionString(name);
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException($"Connection string '{name}' was not found in web.config.");
            }

            return new AdminModelRepository(connectionString);
        }
    }
}
