/*
 * Plain data carriers passed between the licensing client, the account setup page, the contact
 * form and offline licence files; none of them holds logic. CustomerKeyResult is filled by the
 * customer key lookup, which sets either the three identifiers or ErrorMessage, depending on
 * Success.
 */
using System.Collections.Generic;
using melroNix.Kentico.ADIntegration.Domain;

namespace melroNix.Kentico.ADIntegration.Application.Dto
{
    /// <summary>
    /// When Success is false, only ErrorMessage is set; CustomerId, ApiKey and Token stay null in
    /// that case.
    /// </summary>
    public sealed class CustomerKeyResult
    {
        public bool Success { get; set; }
        public string CustomerId { get; set; }
        public string ApiKey { get; set; }
        public string Token { get; set; }
        public string ErrorMessage { get; set; }
    }

    public sealed class AccountSetupDetails
    {
        public string CustomerId { get; set; }
        public string CustomerEmail { get; set; }
        public string LicenseKey { get; set; }
        public string PluginName { get; set; }
        public string LicenseType { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseExpiryDate { get; set; }
        public string SupportExpiryDate { get; set; }
        public bool IsRequirePassword { get; set; }
        public string FetchButtonText { get; set; }
    }

    public sealed class ContactUsQueryRequest
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Offline licence file content: the admin identifiers plus one licence entry per domain.
    /// </summary>
    public sealed class OfflineLicenseFileData
    {
        public string AdminEmail { get; set; }
        public string AdminCustomerKey { get; set; }
        public string AdminApiKey { get; set; }
        public string CustomerToken { get; set; }
        /// <summary>
        /// Starts as an empty list, so a file with no domains still gives a list to iterate rather
        /// than null.
        /// </summary>
        public List<OfflineLicenseDomainEntry> Domains { get; set; } = new List<OfflineLicenseDomainEntry>();
    }

    public sealed class OfflineLicenseDomainEntry
    {
        public string DomainName { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseExpiry { get; set; }
        public string SupportExpiry { get; set; }
    }

    public sealed class PluginAdminNotification
    {
        public PluginAdminNotificationType Type { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Icon { get; set; }
    }
}
