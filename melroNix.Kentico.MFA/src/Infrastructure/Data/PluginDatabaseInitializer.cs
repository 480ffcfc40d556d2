using System;
using melroNix.Database.Service;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Infrastructure.Data
{
    /// <summary>
    /// Creates the plugin's tables as soon as a database connection is configured: the settings
    /// table, when missing, and the two-factor tables' migrations. Registered as a singleton, so
    /// this runs once per process; later calls cost one flag check.
    /// </summary>
    public sealed class PluginDatabaseInitializer : IPluginDatabaseInitializer
    {
        private readonly object _syncRoot = new object();
        private volatile bool _initialized;

        private readonly IConnectionStringService _connection;
        private readonly IPluginLogger _logger;

        public PluginDatabaseInitializer(IConnectionStringService connection, IPluginLogger logger)
        {
            _connection = connection;
            _logger = logger;
        }

        public void EnsureInitialized()
        {
            if (_initialized || !_connection.IsConfigured)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_initialized)
                {
                    return;
                }

                try
                {
                    var connectionString = _connection.GetConnectionString();
                    // EF's default initializer of the settings context creates its table only when
                    // the database holds none of it.
                    using (var settings = new DatabaseContentInitializer(connectionString))
                    {
                        settings.Database.Initialize(false);
                    }

                    TfaConfigDbContext.ApplyMigrations(connectionString);
                    _initialized = true;
                }
                catch (Exception ex)
                {
                    // Left unset, so the next request tries again.
                    _logger.LogError("Plugin database initialization failed.", ex);
                }
            }
        }
    }
}
