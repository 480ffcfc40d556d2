using System;
using System.Configuration;
using System.IO;
using System.Web;
using melroNix.Kentico.MFA;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace KenticoMFA.Tests
{
    /// <summary>
    /// The plug-in's own services as PluginServiceRegistrar wires them, for the trial edition (unless
    /// told otherwise) with settings in a fresh config file, and one admin session and a request. With
    /// a database, as the plug-in ships: storage in a database of its own on the SQL Server stand-in
    /// that scripts/test starts (SQLSERVER_PORT, SQLSERVER_USER, SQLSERVER_PASSWORD), named in the
    /// site's connection strings and, unless told otherwise, picked as onboarding's first step picks
    /// it.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        public TestSite(bool database = false, bool selectDatabase = true, PluginEdition edition = PluginEdition.Trial)
        {
            // First: System.Web's configuration, which takes over ConfigurationManager's connection
            // strings once in a process, is set up before one is added below.
            Context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            if (database)
            {
                ConnectionStringName = "MfaTest_" + Guid.NewGuid().ToString("N");
                ConnectionString = DatabaseConnectionString(ConnectionStringName, Env("SQLSERVER_PASSWORD", "Kentico-Stand-In-1"));
                SetConnectionString(ConnectionStringName, ConnectionString);
            }

            var services = new ServiceCollection();
            PluginServiceRegistrar.Register(services, new TestProfile { Edition = edition, StorageType = database ? StorageType.Database : StorageType.File });
            services.AddSingleton<ISessionAdminContext, TestSession>();
            Provider = services.BuildServiceProvider();

            Get<ISettingsSeedService>().SeedDefaultsIfMissing();
            if (database && selectDatabase)
            {
                Get<IConnectionStringService>().SaveSelectedConnectionString(ConnectionStringName);
            }
        }

        public string ConnectionStringName { get; }

        public string ConnectionString { get; }

        public ServiceProvider Provider { get; }

        public HttpContext Context { get; }

        public T Get<T>() => Provider.GetRequiredService<T>();

        public static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        public static string DatabaseConnectionString(string database, string password) =>
            $"Data Source=127.0.0.1,{Env("SQLSERVER_PORT", "14333")};Initial Catalog={database};" +
            $"User ID={Env("SQLSERVER_USER", "kentico")};Password={password};Encrypt=false";

        /// <summary>
        /// Points the maker's addresses at stubs/Services (SERVICES_HTTPS_PORT), as an admin would.
        /// </summary>
        public void UseServicesStandIn()
        {
            var host = "https://localhost:" + Env("SERVICES_HTTPS_PORT", "443");
            var settings = Get<ISettingsRepository>();
            settings.Set("TrialRegistrationUrl", host + "/registercustomer/api/registeredcustomerdata/data");
            settings.Set("TrialQueryUrl", host + "/registercustomer/api/registeredcustomerdata/query");
            settings.Set("TrialSendOtpUrl", host + "/registercustomer/api/auth/sendotp");
            settings.Set("TrialVerifyOtpUrl", host + "/registercustomer/api/auth/validateotp");
            settings.Set("MelroNixHostName", host);
        }

        public void Dispose()
        {
            Provider.Dispose();
            if (ConnectionStringName != null)
            {
                SetConnectionString(ConnectionStringName, null);
            }
        }

        /// <summary>
        /// Adds (or with null removes) a connection string of web.config. Mono reads the
        /// configuration file once and keeps its connection strings writable in memory.
        /// </summary>
        public static void SetConnectionString(string name, string connectionString)
        {
            ConfigurationManager.ConnectionStrings.Remove(name);
            if (connectionString != null)
            {
                ConfigurationManager.ConnectionStrings.Add(new ConnectionStringSettings(name, connectionString, "System.Data.SqlClient"));
            }
        }

        /// <summary>
        /// The admin session of one browser.
        /// </summary>
        private sealed class TestSession : ISessionAdminContext
        {
            public bool IsAuthenticated => !string.IsNullOrEmpty(AdminEmail);
            public string AdminEmail { get; private set; }
            public void SetAdminEmail(string email) => AdminEmail = email;
            public void SignOut() => AdminEmail = null;
        }

        private sealed class TestProfile : IPluginProfile
        {
            public PluginEdition Edition { get; set; }
            public string PluginName => PluginConstants.PluginName;
            public string PluginPrefix => PluginConstants.PluginPrefix;
            public string PluginSlug => PluginConstants.PluginSlug;
            public string PluginAccessQueryParam => PluginConstants.PluginAccessQueryParam;
            public string AdminConfigValue => PluginConstants.AdminConfigValue;
            public bool IsDbConnectionNeeded => true;
            public StorageType StorageType { get; set; }
            public string ConfigFileRelativePath { get; } = "~/test-sites/" + Guid.NewGuid().ToString("N") + ".config";
            public string PluginVersion => PluginConstants.PluginVersion;
        }
    }
}
