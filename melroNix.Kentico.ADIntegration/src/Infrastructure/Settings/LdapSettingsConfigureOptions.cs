/*
 * Runs when the options system builds AdSyncOptions. It makes sure Connection and its Ldap section
 * exist and sets the connection type to LDAP. It then has ILdapConnectionSettingsService overwrite
 * the Ldap section with the values currently in storage.
 */
using System;
using AdSync.Net.Configuration;
using Microsoft.Extensions.Options;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Settings
{
    /// <summary>
    /// Injects the stored LDAP settings into module-owned <see cref="AdSyncOptions"/>.
    /// </summary>
    public sealed class LdapSettingsConfigureOptions : IConfigureOptions<AdSyncOptions>
    {
        private readonly ILdapConnectionSettingsService _ldapSettings;

        public LdapSettingsConfigureOptions(ILdapConnectionSettingsService ldapSettings)
        {
            _ldapSettings = ldapSettings ?? throw new ArgumentNullException(nameof(ldapSettings));
        }

        public void Configure(AdSyncOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            if (options.Connection == null)
            {
                options.Connection = new AdConnectionOptions();
            }

            if (options.Connection.Ldap == null)
            {
                options.Connection.Ldap = new LdapConnectionOptions();
            }

            // The type is set to LDAP whatever the options held before.
            options.Connection.Type = AdConnectionType.Ldap;
            // ApplyTo reloads from storage on each call, so each options build picks up the latest
            // saved values.
            _ldapSettings.ApplyTo(options.Connection.Ldap);
        }
    }
}
