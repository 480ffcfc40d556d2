using System;
using TestHelpers;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using melroNix.Kentico.ADIntegration;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.DependencyInjection;
using melroNix.Kentico.ADIntegration.Domain;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The sites share the test run's connection strings and the Active Directory stand-in's data.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KenticoADIntegration.Tests
{
    /// <summary>
    /// The plug-in's own services as PluginServiceRegistrar wires them, for the trial edition with
    /// database storage: a database of its own on the SQL Server stand-in that scripts/test starts
    /// (SQLSERVER_PORT, SQLSERVER_USER, SQLSERVER_PASSWORD), named in the site's connection strings
    /// and, unless told otherwise, picked as onboarding's first step picks it. One admin session.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        public TestSite(bool selectDatabase = true)
        {
            ConnectionStringName = "AdTest_" + Guid.NewGuid().ToString("N");
            ConnectionString = $"Data Source=127.0.0.1,{Env("SQLSERVER_PORT", "14333")};Initial Catalog={ConnectionStringName};" +
                $"User ID={Env("SQLSERVER_USER", "kentico")};Password={Env("SQLSERVER_PASSWORD", "Kentico-Stand-In-1")};Encrypt=false";
            SetConnectionString(ConnectionStringName, ConnectionString);

            var services = new ServiceCollection();
            PluginServiceRegistrar.Register(services, new TestProfile());
            services.AddSingleton<ISessionAdminContext, TestSession>();
            Provider = services.BuildServiceProvider();

            if (selectDatabase)
            {
                Get<IConnectionStringService>().SaveSelectedConnectionString(ConnectionStringName);
            }
        }

        public string ConnectionStringName { get; }

        public string ConnectionString { get; }

        public ServiceProvider Provider { get; }

        public HttpContext Context { get; private set; }

        public T Get<T>() => Provider.GetRequiredService<T>();

        /// <summary>
        /// Runs a job in a request of its own as the site runs a page's async handlers (stubs/AsyncPages):
        /// HttpContext.Current set, the continuations run on this thread, the execution-context flow
        /// suppressed. Within a request Mono reads the configuration as the web's, so the connection
        /// string is added there too; forms authentication needs the application's virtual path.
        /// </summary>
        public T OnRequest<T>(Func<IServiceProvider, Task<T>> job)
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = Context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            SetConnectionString(ConnectionStringName, ConnectionString);
            try
            {
                using (var scope = Provider.CreateScope())
                {
                    return PageAsync.Run(() => job(scope.ServiceProvider));
                }
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        public static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        public void Dispose()
        {
            Provider.Dispose();
            SetConnectionString(ConnectionStringName, null);
        }

        /// <summary>
        /// Adds (or with null removes) a connection string of web.config. Mono reads the
        /// configuration file once and keeps its connection strings writable in memory.
        /// </summary>
        private static void SetConnectionString(string name, string connectionString)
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

        /// <summary>
        /// PluginConstants' profile with a bootstrap file of the site's own.
        /// </summary>
        private sealed class TestProfile : IPluginProfile
        {
            public PluginEdition Edition => PluginConstants.Edition;
            public string PluginName => PluginConstants.PluginName;
            public string PluginPrefix => PluginConstants.PluginPrefix;
            public string PluginSlug => PluginConstants.PluginSlug;
            public string PluginAccessQueryParam => PluginConstants.PluginAccessQueryParam;
            public string AdminConfigValue => PluginConstants.AdminConfigValue;
            public bool IsDbConnectionNeeded => PluginConstants.IsDbConnectionNeeded;
            public StorageType StorageType => PluginConstants.StorageType;
            public string ConfigFileRelativePath { get; } = "~/test-sites/" + Guid.NewGuid().ToString("N") + ".config";
            public string PluginVersion => PluginConstants.PluginVersion;
        }
    }
}
