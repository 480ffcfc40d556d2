using AdSync.Net.Configuration;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Configuration;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models;
using System;
using System.Linq;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Persistence
{
	/// <summary>
	/// Stores per-site settings. The LDAP password is encrypted in the database and returned
	/// decrypted.
	/// </summary>
	public sealed class KenticoAdSyncOptionsRepository : IKenticoAdSyncOptionsRepository
	{
		private readonly IBootstrapConfigStore _bootstrap;
		private readonly IConfigCryptoService _crypto;

		public KenticoAdSyncOptionsRepository(IBootstrapConfigStore bootstrap, IConfigCryptoService crypto)
		{
			_bootstrap = bootstrap ?? throw new ArgumentNullException("bootstrap");
			_crypto = crypto ?? throw new ArgumentNullException("crypto");
		}

		public KenticoAdSyncOptions GetBySiteId(int siteId)
		{
			using (KenticoAdDbContext kenticoAdDbContext = CreateContext())
			{
				// Every call uses a fresh context, so the returned entity is detached. Changes
				// must go back through CreateOrUpdate.
				KenticoAdSyncOptions kenticoAdSyncOptions = kenticoAdDbContext.AdSyncOptions.FirstOrDefault((KenticoAdSyncOptions x) => x.SiteId == siteId);
				if (kenticoAdSyncOptions == null)
				{
					return null;
				}
				DecryptLdapPassword(kenticoAdSyncOptions);
				return kenticoAdSyncOptions;
			}
		}

		public KenticoAdSyncOptions GetOrCreateDefault(int siteId)
		{
			KenticoAdSyncOptions kenticoAdSyncOptions = GetBySiteId(siteId);
			if (kenticoAdSyncOptions != null)
			{
				return kenticoAdSyncOptions;
			}
			KenticoAdSyncOptions kenticoAdSyncOptions2 = CreateDefault(siteId);
			CreateOrUpdate(kenticoAdSyncOptions2);
			// Re-reads so the caller gets the stored row with a decrypted password. Falls back to
			// the in-memory default if the read finds nothing.
			return GetBySiteId(siteId) ?? kenticoAdSyncOptions2;
		}

		/// <summary>
		/// Mutates the passed object: nested options are filled in and a plaintext LDAP password is
		/// replaced by ciphertext.
		/// </summary>
		public void CreateOrUpdate(KenticoAdSyncOptions config)
		{
			if (config == null)
			{
				throw new ArgumentNullException("config");
			}
			// EF complex-type properties cannot be null when saving, so the nested options must
			// exist before SaveChanges.
			EnsureNestedObjects(config);
			EncryptLdapPasswordIfNeeded(config);
			using (KenticoAdDbContext kenticoAdDbContext = CreateContext())
			{
				KenticoAdSyncOptions kenticoAdSyncOptions = kenticoAdDbContext.AdSyncOptions.FirstOrDefault((KenticoAdSyncOptions x) => x.SiteId == config.SiteId);
				if (kenticoAdSyncOptions == null)
				{
					// For a new site, the caller's own object is attached and inserted.
					kenticoAdDbContext.AdSyncOptions.Add(config);
				}
				else
				{
					// Fields are copied one by one. A property added to KenticoAdSyncOptions must
					// also be copied here, or updates to it are silently lost.
					kenticoAdSyncOptions.AppToADRealTimeSync = config.AppToADRealTimeSync;
					kenticoAdSyncOptions.AppToADScheduledSync = config.AppToADScheduledSync;
					kenticoAdSyncOptions.AppToADScheduledSyncMinutes = config.AppToADScheduledSyncMinutes;
					kenticoAdSyncOptions.AppToADScheduledSyncType = config.AppToADScheduledSyncType;
					kenticoAdSyncOptions.AppToADScheduledSyncStartDateTime = config.AppToADScheduledSyncStartDateTime;
					kenticoAdSyncOptions.AppToADScheduledSyncFrequency = config.AppToADScheduledSyncFrequency;
					kenticoAdSyncOptions.AppToADScheduledSyncCustomValue = config.AppToADScheduledSyncCustomValue;
					kenticoAdSyncOptions.AppToADScheduledSyncCustomUnit = config.AppToADScheduledSyncCustomUnit;
					kenticoAdSyncOptions.AutoRegistration = config.AutoRegistration;
					kenticoAdSyncOptions.RoleOverride = config.RoleOverride;
					kenticoAdSyncOptions.AllowAdLogin = config.AllowAdLogin;
					kenticoAdSyncOptions.DeltaSyncSince = config.DeltaSyncSince;
					kenticoAdSyncOptions.EnableLogs = config.EnableLogs;
					kenticoAdSyncOptions.UsersLastSyncFromAdToKentico = config.UsersLastSyncFromAdToKentico;
					kenticoAdSyncOptions.GroupsLastSyncFromAdToKentico = config.GroupsLastSyncFromAdToKentico;
					kenticoAdSyncOptions.UsersLastSyncFromKenticoToAd = config.UsersLastSyncFromKenticoToAd;
					kenticoAdSyncOptions.GroupsLastSyncFromKenticoToAd = config.GroupsLastSyncFromKenticoToAd;
					kenticoAdSyncOptions.Connection = config.Connection;
					kenticoAdSyncOptions.Sync = config.Sync;
					kenticoAdSyncOptions.Scheduling = config.Scheduling;
					kenticoAdSyncOptions.Retry = config.Retry;
				}
				kenticoAdDbContext.SaveChanges();
			}
		}

		private KenticoAdDbContext CreateContext()
		{
			// The connection string is resolved on every call, so a changed bootstrap setting
			// applies to the next operation.
			string connectionStringName = _bootstrap.Get("ConnectionStringName");
			string text = ConnectionStringService.ResolveConnectionString(connectionStringName);
			if (string.IsNullOrWhiteSpace(text))
			{
				throw new InvalidOperationException("Database connection string is not configured. Complete the database setup step first.");
			}
			return new KenticoAdDbContext(text);
		}

		private void EncryptLdapPasswordIfNeeded(KenticoAdSyncOptions config)
		{
			string text = config.Connection?.Ldap?.Password;
			if (!string.IsNullOrEmpty(text))
			{
				// A value that decrypts to different, non-empty text is treated as already
				// encrypted and left unchanged, which avoids encrypting it twice.
				string text2 = _crypto.Decrypt(text, "");
				if (!string.IsNullOrEmpty(text2) && text2 != text)
				{
					return;
				}
				config.Connection.Ldap.Password = _crypto.Encrypt(text);
			}
		}

		private void DecryptLdapPassword(KenticoAdSyncOptions config)
		{
			string text = config.Connection?.Ldap?.Password;
			if (!string.IsNullOrEmpty(text))
			{
				string text2 = _crypto.Decrypt(text, "");
				// If decryption yields nothing, the stored value is returned as is and treated as
				// plaintext.
				config.Connection.Ldap.Password = (string.IsNullOrEmpty(text2) ? text : text2);
			}
		}

		private static KenticoAdSyncOptions CreateDefault(int siteId)
		{
			// Defaults are an LDAP connection on port 389 without SSL, with AD login allowed.
			KenticoAdSyncOptions kenticoAdSyncOptions = new KenticoAdSyncOptions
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
			EnsureNestedObjects(kenticoAdSyncOptions);
			return kenticoAdSyncOptions;
		}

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
