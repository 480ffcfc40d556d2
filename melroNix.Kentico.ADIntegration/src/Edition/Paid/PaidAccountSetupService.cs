/*
 * Serves the paid edition's account page. It reads the encrypted license value stored under
 * "sml_lk" and decodes its code, domain and expiry dates through LicenseKeyHelper and the crypto
 * service. These are reported together with the saved customer settings. Deactivation sends the
 * decoded key and domain to the paid API, fetching is handed to the maintenance service, and
 * changing account wipes the stored credentials and ends the admin session. All state lives in the
 * settings repository, and the class keeps nothing of its own between calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Paid;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
    /// <summary>
    /// Each instance holds only injected services, and every method rereads settings. Changes
    /// written elsewhere are therefore picked up on the next call.
    /// </summary>
    public sealed class PaidAccountSetupService : IAccountSetupService
    {
        private readonly ISettingsRepository _settings;
        private readonly IPaidMelroNixApi _api;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginProfile _profile;
        private readonly IPluginMaintenanceService _maintenance;
        private readonly IPluginLogger _logger;
        private readonly ISessionAdminContext _session;

        public PaidAccountSetupService(
            ISettingsRepository settings,
            IPaidMelroNixApi api,
            IConfigCryptoService crypto,
            IPluginProfile profile,
            IPluginMaintenanceService maintenance,
            IPluginLogger logger,
            ISessionAdminContext session)
        {
            _settings = settings;
            _api = api;
            _crypto = crypto;
            _profile = profile;
            _maintenance = maintenance;
            _logger = logger;
            _session = session;
        }

        public async Task<AccountSetupDetails> GetDetails()
        {
            string stored = _settings.Get("sml_lk");
            string licenseExpiry = LicenseKeyHelper.GetPaidLicenseExpiry(_crypto, stored);

            // License notification emails are processed only when a connection is detected, and
            // before the details are built. An offline admin page still loads without them.
            if (PluginUtils.HasInternetConnection())
            {
                await _maintenance.ProcessLicenseNotificationEmailsAsync().ConfigureAwait(false);
            }

            // LicenseStatus is "Expired" when the stored value is not a paid activation, or when
            // CronUtils judges the expiry past against today's UTC date. An expiry that cannot be
            // parsed is replaced with today's date, so the result then depends on how
            // IsLicenseExpired treats equal dates. IsRequirePassword false tells the page that no
            // password is asked for before fetching.
            return new AccountSetupDetails
            {
                CustomerId = _settings.Get("admin_customer_key"),
                CustomerEmail = _settings.Get("userid"),
                LicenseKey = LicenseKeyHelper.GetLicenseCode(_crypto, stored),
                PluginName = _profile.PluginName,
                LicenseType = FormatEditionLabel(_profile.Edition),
                LicenseStatus = !LicenseKeyHelper.IsPaidActivated(_crypto, stored)
                    || CronUtils.IsLicenseExpired(PluginUtils.TryParseLicenseExpiryDate(licenseExpiry, out DateTime expiry) ? expiry : DateTime.UtcNow.Date, DateTime.UtcNow.Date)
                    ? "Expired"
                    : "Active",
                LicenseExpiryDate = PluginUtils.FormatDisplayDate(LicenseKeyHelper.GetPaidLicenseExpiry(_crypto, stored)),
                SupportExpiryDate = PluginUtils.FormatDisplayDate(LicenseKeyHelper.GetPaidSupportExpiry(_crypto, stored)),
                IsRequirePassword = false,
                FetchButtonText = "Fetch License Details"
            };
        }

        /// <summary>
        /// Does nothing when no license is stored. Otherwise the domain recorded in the license is
        /// used, falling back to the site's base URL when it is empty. Failures are logged and
        /// rethrown, so callers must handle them; FetchLicenseAsync instead turns errors into a
        /// failed result.
        /// </summary>
        public async Task DeactivateLicenseAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                string stored = _settings.Get("sml_lk");
                if (string.IsNullOrEmpty(stored))
                {
                    return;
                }

                string licenseKey = LicenseKeyHelper.GetLicenseCode(_crypto, stored);
                string domain = LicenseKeyHelper.GetDomain(_crypto, stored);
                if (string.IsNullOrEmpty(domain))
                {
                    domain = PluginUtils.GetBaseUrl();
                }

                await _api.DeactivateLicenseAsync(licenseKey, domain, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Paid license deactivated.");
            }
            catch (Exception ex)
            {
                _logger.LogError("Paid license deactivation failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Any exception from the maintenance service is logged and reported as a generic failed
        /// result rather than propagated.
        /// </summary>
        public async Task<MOResult> FetchLicenseAsync(string password, CancellationToken cancellationToken = default)
        {
            try
            {
                return await _maintenance.FetchLicenseDetailsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("Paid fetch license details failed.", ex);
                return MOResult.Fail("Unable to fetch license details.");
            }
        }

        /// <summary>
        /// Clears the email, password hash, customer key, token and API key, then signs the admin
        /// out. The license stored under "sml_lk" is left in place, so GetDetails still reports it
        /// after an account change.
        /// </summary>
        public void ChangeAccount()
        {
            _settings.Set("userid", string.Empty);
            _settings.Set("password", string.Empty);
            _settings.Set("admin_customer_key", string.Empty);
            _settings.Set("customer_token", string.Empty);
            _settings.Set("admin_api_key", string.Empty);
            _session.SignOut();
            _logger.LogInformation("Paid account credentials cleared for change account.");
        }

        /// <summary>
        /// Premium and Enterprise get fixed labels, and any other value falls back to the enum
        /// member's name.
        /// </summary>
        private static string FormatEditionLabel(PluginEdition edition)
        {
            switch (edition)
            {
                case PluginEdition.Premium:
                    return "Premium";
                case PluginEdition.Enterprise:
                    return "Enterprise";
                default:
                    return edition.ToString();
            }
        }
    }
}
