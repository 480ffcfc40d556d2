/*
 * Lists the connection strings in the application configuration, tests one by opening a SQL
 * connection, and records the chosen name in the bootstrap store, marking the database as
 * initialized and seeding default settings. ResolveConnectionString is also the lookup other
 * infrastructure uses to turn the stored name into a connection string, so saving a name here is
 * what enables later database access.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Configuration
{
    public sealed class ConnectionStringService : IConnectionStringService
    {
        private readonly IBootstrapConfigStore _bootstrap;
        private readonly ISettingsSeedService _settingsSeed;
        private readonly IPluginLogger _logger;

        public ConnectionStringService(
            IBootstrapConfigStore bootstrap,
            ISettingsSeedService settingsSeed,
            IPluginLogger logger)
        {
            _bootstrap = bootstrap;
            _settingsSeed = settingsSeed;
            _logger = logger;
        }

        /// <summary>
        /// Values are display summaries, not full connection strings, keyed case-insensitively by
        /// name; an entry whose summary comes out empty is still listed.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetAvailableConnectionStrings()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ConnectionStringSettings conn in ConfigurationManager.ConnectionStrings)
            {
                if (conn == null || string.IsNullOrWhiteSpace(conn.Name) || string.IsNullOrWhiteSpace(conn.ConnectionString))
                {
                    continue;
                }

                // LocalSqlServer is never listed, so it can also never be saved as the selected
                // connection.
                if (conn.Name.Equals("LocalSqlServer", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result[conn.Name] = FormatConnectionStringSummary(conn.ConnectionString);
            }

            return result;
        }

        public bool TestConnection(string connectionStringName)
        {
            var connectionString = ResolveConnectionString(connectionStringName);
            // A blank or unknown name returns false without logging; only a failed Open is logged.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            try
            {
                using (var sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("Database connection test failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Accepts only names that GetAvailableConnectionStrings lists, compared
        /// case-insensitively, and throws for anything else.
        /// </summary>
        public void SaveSelectedConnectionString(string connectionStringName)
        {
            if (string.IsNullOrWhiteSpace(connectionStringName))
            {
                throw new ArgumentException("Connection string name is required.", nameof(connectionStringName));
            }

            var available = GetAvailableConnectionStrings();
            if (!available.ContainsKey(connectionStringName))
            {
                throw new InvalidOperationException("Selected connection string was not found in web.config.");
            }

            // Both bootstrap values are written before seeding runs; seeding is skipped when no
            // seed service was supplied.
            _bootstrap.Set("ConnectionStringName", connectionStringName);
            _bootstrap.Set("IsDbInitialized", "true");
            _settingsSeed?.SeedDefaultsIfMissing();
        }

        /// <summary>
        /// Returns an empty string instead of null for a blank or unknown name, so callers need
        /// only one emptiness check.
        /// </summary>
        internal static string ResolveConnectionString(string connectionStringName)
        {
            if (string.IsNullOrWhiteSpace(connectionStringName))
            {
                return string.Empty;
            }

            var resolved = ConfigurationManager.ConnectionStrings[connectionStringName];
            return resolved?.ConnectionString ?? string.Empty;
        }

        /// <summary>
        /// Parses with SqlConnectionStringBuilder: "Data Source=db1;Initial Catalog=Site" gives
        /// "Server=db1,DB=Site", a string with only one of the two gives that value alone, and an
        /// unparsable string gives an empty string.
        /// </summary>
        private static string FormatConnectionStringSummary(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return string.Empty;
            }

            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                var server = builder.DataSource?.Trim();
                var database = builder.InitialCatalog?.Trim();

                if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database))
                {
                    return "Server=" + server + ",DB=" + database;
                }

                if (!string.IsNullOrEmpty(server))
                {
                    return server;
                }

                if (!string.IsNullOrEmpty(database))
                {
                    return database;
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }
    }
}
