using System;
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
    /// The plug-in's own services as PluginServiceRegistrar wires them, for the trial edition with
    /// settings in a fresh config file, and one admin session and a request.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        public TestSite()
        {
            var services = new ServiceCollection();
            PluginServiceRegistrar.Register(services, new TestProfile());
            services.AddSingleton<ISessionAdminContext, TestSession>();
            Provider = services.BuildServiceProvider();
            Context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));

            Get<ISettingsSeedService>().SeedDefaultsIfMissing();
        }

        public ServiceProvider Provider { get; }

        public HttpContext Context { get; }

        public T Get<T>() => Provider.GetRequiredService<T>();

        public void Dispose()
        {
            Provider.Dispose();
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
            public PluginEdition Edition => PluginEdition.Trial;
            public string PluginName => PluginConstants.PluginName;
            public string PluginPrefix => PluginConstants.PluginPrefix;
            public string PluginSlug => PluginConstants.PluginSlug;
            public string PluginAccessQueryParam => PluginConstants.PluginAccessQueryParam;
            public string AdminConfigValue => PluginConstants.AdminConfigValue;
            public bool IsDbConnectionNeeded => true;
            public StorageType StorageType => StorageType.File;
            public string ConfigFileRelativePath { get; } = "~/test-sites/" + Guid.NewGuid().ToString("N") + ".config";
            public string PluginVersion => PluginConstants.PluginVersion;
        }
    }
}
