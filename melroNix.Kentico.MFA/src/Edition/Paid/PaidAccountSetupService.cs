/*
 * Builds the paid edition's account and license details and carries out the account actions behind
 * them. All license data comes from the encrypted value stored under "sml_lk", which
 * LicenseKeyHelper decodes with the crypto service. The online activation channel writes that same
 * setting. Deactivation calls the remote API, and fetching refreshes details through the
 * maintenance service. Changing account wipes the saved credentials and signs the session out, so
 * the next login starts over through a login channel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using melroNix.Kentico.MFA.Application.Ports.Paid;

namespace melroNix.Kentico.MFA.Edition.Paid
{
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
            // Read once and passed to every LicenseKeyHelper call below, so every field comes from
            // the same value of the setting.
            var stored = _settings.Get("sml_lk");
            var licenseExpiry = LicenseKeyHelper.GetPaidLicenseExpiry(_crypto, stored);
            // Notification emails are processed only when a connection exists, and they are
            // awaited before the details are built. No cancellation token is passed, and any
            // exception from this call propagates out of GetDetails.
            if (PluginUtils.HasInternetConnection())
            {
                await _maintenance.ProcessLicenseNotificationEmailsAsync(default(CancellationToken)).ConfigureAwait(false);
            }

            // LicenseStatus is "Expired" when the payload is not activated or when
            // IsLicenseExpired finds the expiry past relative to today's UTC date. If the expiry
            // can't be parsed, today's date stands in, so the result then depends on how
            // IsLicenseExpired treats an expiry equal to today. IsRequirePassword is false because
            // FetchLicenseAsync ignores its password.
            return new AccountSetupDetails
            {
                CustomerId = _settings.Get("admin_customer_key"),
                CustomerEmail = _settings.Get("userid"),
                LicenseKey = LicenseKeyHelper.GetLicenseCode(_crypto, stored),
                PluginName = _profile.PluginName,
                LicenseType = FormatEditionLabel(_profile.Edition),
                LicenseStatus = !LicenseKeyHelper.IsPaidActivated(_crypto, stored)
                    || CronUtils.IsLicenseExpired(PluginUtils.TryParseLicenseExpiryDate(licenseExpiry, out var expiry) ? expiry : DateTime.UtcNow.Date, DateTime.UtcNow.Date)
                        ? "Expired"
                        : "Active",
                LicenseExpiryDate = PluginUtils.FormatDisplayDate(LicenseKeyHelper.GetPaidLicenseExpiry(_crypto, stored)),
                SupportExpiryDate = PluginUtils.FormatDisplayDate(LicenseKeyHelper.GetPaidSupportExpiry(_crypto, stored)),
                IsRequirePassword = false,
                FetchButtonText = "Fetch License Details"
            };
        }

        public async Task DeactivateLicenseAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var stored = _settings.Get("sml_lk");
                // With nothing stored there is nothing to deactivate, so the method returns
                // without calling the API or logging.
                if (string.IsNullOrEmpty(stored))
                {
                    return;
                }

                var licenseKey = LicenseKeyHelper.GetLicenseCode(_crypto, stored);
                var domain = LicenseKeyHelper.GetDomain(_crypto, stored);
                // A payload without a domain is deactivated against the site's current base URL
                // instead.
                if (string.IsNullOrEmpty(domain))
                {
                    domain = PluginUtils.GetBaseUrl();
                }

                await _api.DeactivateLicenseAsync(licenseKey, domain, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Paid license deactivated.");
            }
            catch (Exception exception)
            {
                _logger.LogError("Paid license deactivation failed.", exception);
                // Unlike fetching, failures are logged and then rethrown, so callers must handle
                // them.
                throw;
            }
        }

        public async Task<MOResult> FetchLicenseAsync(string password, CancellationToken cancellationToken = default)
        {
            try
            {
                // The password argument is not used; the maintenance service performs the whole
                // fetch.
                return await _maintenance.FetchLicenseDetailsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogError("Paid fetch license details failed.", exception);
                return MOResult.Fail("Unable to fetch license details.");
            }
        }

        public void ChangeAccount()
        {
            // Clears the login and API identifiers but leaves "sml_lk", so the license itself
            // stays in place. With "userid" and "password" empty, PaidAdminLoginUseCase routes the
            // next sign-in to a login channel.
            _settings.Set("userid", string.Empty);
            _settings.Set("password", string.Empty);
            _settings.Set("admin_customer_key", string.Empty);
            _settings.Set("customer_token", string.Empty);
            _settings.Set("admin_api_key", string.Empty);
            _session.SignOut();
            _logger.LogInformation("Paid account credentials cleared for change account.");
        }

        private static string FormatEditionLabel(PluginEdition edition)
        {
            switch (edition)
            {
                case PluginEdition.Premium:
                    return "Premium";
                case PluginEdition.Enterprise:
                    return "Enterprise";
                default:
                    // Any other edition is shown by its enum name.
                    return edition.ToString();
            }
        }
    }
}
