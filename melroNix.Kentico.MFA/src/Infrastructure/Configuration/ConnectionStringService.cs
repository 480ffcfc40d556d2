/*
 * Manages which web.config connection string the plugin uses. GetAvailableConnectionStrings lists
 * the configured entries with a short server and database summary, and TestConnection opens one by
 * name. SaveSelectedConnectionString checks the name against that list, then records it and an
 * initialized flag in the bootstrap store and seeds default settings. GetConnectionString and
 * IsConfigured read those two bootstrap values back and resolve the stored name through
 * ConfigurationManager, so they yield nothing until a selection has been saved.
 */
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace melroNix.Kentico.MFA.Infrastructure.Configuration;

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

    public IReadOnlyDictionary<string, string> GetAvailableConnectionStrings()
    {
        // Names are compared without regard to case, so entries that differ only in case share one
        // key and the later one wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < ConfigurationManager.ConnectionStrings.Count; i++)
        {
            var conn = ConfigurationManager.ConnectionStrings[i];
            if (conn == null || string.IsNullOrWhiteSpace(conn.Name) || string.IsNullOrWhiteSpace(conn.ConnectionString))
            {
                continue;
            }

            // LocalSqlServer is the default entry ASP.NET inherits from machine.config, so it is
            // left out of the list.
            if (conn.Name.Equals("LocalSqlServer", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only a summary is returned as the value, so passwords and other settings in the
            // string are not exposed; the full string is looked up again by name when it is
            // needed.
            result[conn.Name] = FormatConnectionStringSummary(conn.ConnectionString);
        }

        return result;
    }

    public bool TestConnection(string connectionStringName)
    {
        var connectionString = ResolveConnectionString(connectionStringName);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        try
        {
            // Opening the connection is the whole test, and the connection is disposed right
            // after.
            using var conn = new SqlConnection(connectionString);
            conn.Open();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, such as a wrong server or login, is logged and reported as false.
            _logger.LogError("Database connection test failed.", ex);
            return false;
        }
    }

    public void SaveSelectedConnectionString(string connectionStringName)
    {
        if (string.IsNullOrWhiteSpace(connectionStringName))
        {
            throw new ArgumentException("Connection string name is required.", nameof(connectionStringName));
        }

        // The name must appear in the filtered list, so empty entries and LocalSqlServer cannot be
        // chosen; this lookup ignores case.
        if (!GetAvailableConnectionStrings().ContainsKey(connectionStringName))
        {
            throw new InvalidOperationException("Selected connection string was not found in web.config.");
        }

        // The name is written before the flag, and seeding runs last, once both values are in
        // place.
        _bootstrap.Set("ConnectionStringName", connectionStringName);
        _bootstrap.Set("IsDbInitialized", "true");
        _settingsSeed?.SeedDefaultsIfMissing();
    }

    public bool IsConfigured
    {
        get
        {
            // The flag must be exactly "true"; any other value, including different casing, counts
            // as not configured.
            if (_bootstrap.Get("IsDbInitialized") != "true")
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_bootstrap.Get("ConnectionStringName")))
            {
                return false;
            }

            // A saved name that is no longer in web.config resolves to an empty string, which
            // makes this false.
            return !string.IsNullOrWhiteSpace(GetConnectionString());
        }
    }

    public string GetConnectionString()
    {
        if (_bootstrap.Get("IsDbInitialized") != "true")
        {
            return string.Empty;
        }

        var name = _bootstrap.Get("ConnectionStringName");
        return ResolveConnectionString(name);
    }

    internal static string ResolveConnectionString(string connectionStringName)
    {
        if (string.IsNullOrWhiteSpace(connectionStringName))
        {
            return string.Empty;
        }

        // A name that is not in web.config yields an empty string rather than null.
        return ConfigurationManager.ConnectionStrings[connectionStringName]?.ConnectionString ?? string.Empty;
    }


    private static string FormatConnectionStringSummary(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return string.Empty;
        }

        try
        {
            // The builder throws on a malformed string, and the catch below turns that into an
            // empty summary.
            var builder = new SqlConnectionStringBuilder(connectionString);
            var dataSource = builder.DataSource?.Trim();
            var database = builder.InitialCatalog?.Trim();

            if (!string.IsNullOrEmpty(dataSource) && !string.IsNullOrEmpty(database))
            {
                // For example, a string with Data Source=db01 and Initial Catalog=Cms becomes
                // "Server=db01,DB=Cms". When only one of the two is set, that value alone is
                // returned.
                return $"Server={dataSource},DB={database}";
            }

            if (!string.IsNullOrEmpty(dataSource))
            {
                return dataSource;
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
