/*
 * Loads and saves per-site sync options through a new database context for each operation, built
 * from a connection-string name read from the bootstrap store. The LDAP password is encrypted
 * before each save and decrypted after each read. CreateOrUpdate also fills in any missing nested
 * option objects before saving. GetOrCreateDefault reads first; if nothing is stored, it saves a
 * default record and reads it back.
 */
using AdSync.Net.Configuration;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Configuration;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models;
using System;
using System.Linq;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Persistence
{
	public sealed class KenticoAdSyncOptionsRepository : IKenticoAdSyncOptionsRepository
	{
		private readonly IBootstrapConfigStore _bootstrap;
		private readonly IConfigCryptoService _crypto;

		public KenticoAdSyncOptionsRepository(IBootstrapConfigStore bootstrap, IConfigCryptoService crypto)
		{
			_bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
			_crypto = crypto ?? throw new ArgumentNullException(nameof(crypto));
		}

		/// <summary>
		/// Returns null when the site has no row. Otherwise it returns the entity with its LDAP
		/// password decrypted, after the context that loaded it has been disposed.
		/// </summary>
		public KenticoAdSyncOptions GetBySiteId(int siteId)
		{
			using (KenticoAdDbContext context = CreateContext())
			{
				KenticoAdSyncOptions options = context.AdSyncOptions.FirstOrDefault(x => x.SiteId == siteId);
				if (options == null)
				{
					return null;
				}
				DecryptLdapPassword(options);
				return options;
			}
		}

		public KenticoAdSyncOptions GetOrCreateDefault(int siteId)
		{
			KenticoAdSyncOptions stored = GetBySiteId(siteId);
			if (stored != null)
			{
				return stored;
			}
			KenticoAdSyncOptions defaults = CreateDefault(siteId);
			CreateOrUpdate(defaults);
			// Reading back returns the stored form with the password decrypted. If that read finds
			// nothing, the in-memory defaults are returned instead.
			return GetBySiteId(siteId) ?? defaults;
		}

		public void CreateOrUpdate(KenticoAdSyncOptions config)
		{
			if (config == null)
			{
				throw new ArgumentNullException(nameof(config));
			}
			// After this step every nested object is non-null, so the references copied into an
			// existing row below are never null. The caller's object is changed in place, and its
			// LDAP password is left encrypted.
			EnsureNestedObjects(config);
			EncryptLdapPasswordIfNeeded(config);
			using (KenticoAdDbContext context = CreateContext())
			{
				KenticoAdSyncOptions existing = context.AdSyncOptions.FirstOrDefault(x => x.SiteId == config.SiteId);
				if (existing == null)
				{
					// A new row is the caller's own instance, which the context now tracks and
					// inserts.
					context.AdSyncOptions.Add(config);
				}
				else
				{
					// SiteId is the match key and is not copied. Scalar fields are copied one by
					// one, and the nested option objects are replaced by reference.
					existing.AppToADRealTimeSync = config.AppToADRealTimeSync;
					existing.AppToADScheduledSync = config.AppToADScheduledSync;
					existing.AppToADScheduledSyncMinutes = config.AppToADScheduledSyncMinutes;
					existing.AppToADScheduledSyncType = config.AppToADScheduledSyncType;
					existing.AppToADScheduledSyncStartDateTime = config.AppToADScheduledSyncStartDateTime;
					existing.AppToADScheduledSyncFrequency = config.AppToADScheduledSyncFrequency;
					existing.AppToADScheduledSyncCustomValue = config.AppToADScheduledSyncCustomValue;
					existing.AppToADScheduledSyncCustomUnit = config.AppToADScheduledSyncCustomUnit;
					existing.AutoRegistration = config.AutoRegistration;
					existing.RoleOverride = config.RoleOverride;
					existing.AllowAdLogin = config.AllowAdLogin;
					existing.DeltaSyncSince = config.DeltaSyncSince;
					existing.EnableLogs = config.EnableLogs;
					existing.UsersLastSyncFromAdToKentico = config.UsersLastSyncFromAdToKentico;
					existing.GroupsLastSyncFromAdToKentico = config.GroupsLastSyncFromAdToKentico;
					existing.UsersLastSyncFromKenticoToAd = config.UsersLastSyncFromKenticoToAd;
					existing.GroupsLastSyncFromKenticoToAd = config.GroupsLastSyncFromKenticoToAd;
					existing.Connection = config.Connection;
					existing.Sync = config.Sync;
					existing.Scheduling = config.Scheduling;
					existing.Retry = config.Retry;
				}
				context.SaveChanges();
			}
		}

		private KenticoAdDbContext CreateContext()
		{
			// Runs on every repository call. It throws InvalidOperationException when the resolved
			// connection string is blank, so no operation can run before the database is
			// configured.
			string connectionStringName = _bootstrap.Get("ConnectionStringName");
			string connectionString = ConnectionStringService.ResolveConnectionString(connectionStringName);
			if (string.IsNullOrWhiteSpace(connectionString))
			{
				throw new InvalidOperationException("Database connection string is not configured. Complete the database setup step first.");
			}
			return new KenticoAdDbContext(connectionString);
		}

		private void EncryptLdapPasswordIfNeeded(KenticoAdSyncOptions config)
		{
			// If Decrypt turns the password into a different non-empty string, it is taken as
			// already encrypted and kept as is. This stops repeated saves of a loaded object from
			// encrypting it twice. Otherwise the password is encrypted.
			string password = config.Connection?.Ldap?.Password;
			if (!string.IsNullOrEmpty(password))
			{
				string decrypted = _crypto.Decrypt(password, "");
				if (!string.IsNullOrEmpty(decrypted) && decrypted != password)
				{
					return;
				}
				config.Connection.Ldap.Password = _crypto.Encrypt(password);
			}
		}

		private void DecryptLdapPassword(KenticoAdSyncOptions config)
		{
			string stored = config.Connection?.Ldap?.Password;
			if (!string.IsNullOrEmpty(stored))
			{
				// If Decrypt yields nothing, the stored value is returned unchanged.
				string decrypted = _crypto.Decrypt(stored, "");
				config.Connection.Ldap.Password = (string.IsNullOrEmpty(decrypted) ? stored : decrypted);
			}
		}

		private static KenticoAdSyncOptions CreateDefault(int siteId)
		{
			// Defaults allow AD login and use an LDAP connection on port 389 without SSL. All
			// other fields keep their type defaults.
			KenticoAdSyncOptions options = new KenticoAdSyncOptions
			{
				SiteId = siteId,
				AllowAdLogin = true,
				Connection = new AdConnectionOptions
				{
					Type = AdConnectionType.Ldap,
					Ldap = new LdapConnectionOptions
					{
						Port = 389,
						UseSsl = false
					}
				}
			};
			EnsureNestedObjects(options);
			return options;
		}

		/// <summary>
		/// Each null nested object is replaced with a new empty instance, and existing instances
		/// are kept. Graph is filled in as well as Ldap.
		/// </summary>
		private static void EnsureNestedObjects(KenticoAdSyncOptions config)
		{
			config.Connection = (config.Connection ?? new AdConnectionOptions());
			config.Connection.Ldap = (config.Connection.Ldap ?? new LdapConnectionOptions());
			config.Connection.Graph = (config.Connection.Graph ?? new GraphConnectionOptions());
			config.Sync = (config.Sync ?? new SyncOptions());
			config.Scheduling = (config.Scheduling ?? new SchedulingOptions());
			config.Retry = (config.Retry ?? new RetryOptions());
		}
	}
}
