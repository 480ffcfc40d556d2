using System;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Infrastructure.Data
{
    /// <summary>
    /// Applies the two-factor tables' migrations once per process, as soon as a database
    /// connection is configured. Later calls cost one flag check.
    /// </summary>
    public sealed class PluginDatabaseInitializer : IPluginDatabaseInitializer
    {
        private static readonly object SyncRoot = new object();
        private static volatile bool _initialized;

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

            lock (SyncRoot)
            {
                if (_initialized)
                {
                    return;
                }

                try
                {
                    TfaConfigDbContext.ApplyMigrations(_connection.GetConnectionString());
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
